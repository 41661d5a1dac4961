/*
 * Assembles one complete response from a sequence of incremental chunks. Each chunk carries
 * choices whose delta may hold text pieces and pieces of tool calls. Merge is called once per
 * chunk in arrival order. Text is appended to one shared buffer and also forwarded to the caller
 * as it arrives. Tool-call pieces are matched to existing calls by index, or by id when there is
 * no index, and merged into them. ToResponse can then be read at any point to get the merged
 * result as one choice holding one message.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZensaRen.Infrastructure;
using Localization;


namespace Licensing
{
    internal class DeltaMerger
    {
        private readonly StringBuilder text = new();
        /// <summary>
        /// Calls in the order they were first created. ToResponse emits them in this order. When a
        /// piece carries no index, the last entry here is the call it continues.
        /// </summary>
        private readonly List<Dictionary<string, object>> toolCalls = new();
        /// <summary>
        /// Maps a piece's index to its call. The same dictionary objects also sit in toolCalls, so
        /// a change made through either one shows up in the response.
        /// </summary>
        private readonly Dictionary<int, Dictionary<string, object>> toolCallsByIndex = new();

        public void Merge(Dictionary<string, object> chunk, System.Action<string> onText)
        {
            // A missing or non-list value under UiStrings.Ls() gives zero iterations. OfType skips
            // any element that is not a dictionary, and a choice without a dictionary delta is
            // skipped too.
            foreach (var choice in (MiniJson.List(chunk, UiStrings.Ls()) 
                ?? new List<object>()).OfType<Dictionary<string, object>>())
            {
                if (!choice.TryGetValue(UiStrings.lP(), out var deltaValue) 
                    || !(deltaValue is Dictionary<string, object> delta)) 
                    continue;
                var content = MiniJson.Str(delta, UiStrings.Ld());
                if (!string.IsNullOrEmpty(content))
                {
                    text.Append(content);
                    onText?.Invoke(content);
                }
                foreach (var callDelta in (MiniJson.List(delta, UiStrings.LU()) 
                    ?? new List<object>()).OfType<Dictionary<string, object>>())
                {
                    var functionDelta = callDelta.TryGetValue(UiStrings.Lu(), 
                        out var functionValue)
                        ? functionValue as Dictionary<string, object>
                        : null;
                    // The index is truncated to int, so 1.0 and 1.9 both address call 1. An absent
                    // or non-numeric index gives null, which switches matching to the id rule
                    // below.
                    var callIndex = MiniJson.Num(callDelta, UiStrings.lm()) is double x 
                        ? (int)x : (int?)null;
                    Dictionary<string, object> call;
                    // The ternary binds looser than ||. With an index, a new call starts only for
                    // an unseen index. Without an index, a new call starts when none exist yet or
                    // when the piece names an id different from the last call's id. Otherwise the
                    // piece continues the last call.
                    if (callIndex.HasValue 
                        ? !toolCallsByIndex.ContainsKey(callIndex.Value)
                        : toolCalls.Count == 0 
                        || (MiniJson.Str(callDelta, UiStrings.IL()) != null 
                        && MiniJson.Str(callDelta, UiStrings.IL()) 
                        != MiniJson.Str(toolCalls[
                            toolCalls.Count - 1], UiStrings.IL())))
                    {
                        // When the first piece has no id, the id falls back to UiStrings.lr()
                        // followed by the call's position, so the third call gets suffix 2. A
                        // later piece that carries an id replaces this value.
                        call = new Dictionary<string, object> {
                            [UiStrings.IL()] = MiniJson.Str(callDelta, UiStrings.IL()) 
                                ?? UiStrings.lr() + toolCalls.Count,
                            [UiStrings.kJ()] = UiStrings.Lu(),
                            [UiStrings.Lu()] = new Dictionary<string, object> {
                                [UiStrings.Ik()] = UiStrings.Cb(),
                                [UiStrings.LV()] = UiStrings.Cb()
                            }
                        };
                        toolCalls.Add(call);
                        if (callIndex.HasValue)
                            toolCallsByIndex[callIndex.Value] = call;
                    }
                    else
                        call = callIndex.HasValue 
                            ? toolCallsByIndex[callIndex.Value] 
                            : toolCalls[toolCalls.Count - 1];
                    var function = (Dictionary<string, object>)call
                        [UiStrings.Lu()];
                    if (MiniJson.Str(callDelta, UiStrings.IL()) != null)
                        call[UiStrings.IL()] = MiniJson.Str(callDelta, UiStrings.IL());
                    // Index, function, id and type keys are skipped here. This keeps the function
                    // entry a dictionary for the cast above and keeps id and type as set
                    // elsewhere. Null values are ignored, and every other key is deep-merged into
                    // the call.
                    foreach (var entry in callDelta)
                    {
                        if (entry.Key == UiStrings.lm() 
                            || entry.Key == UiStrings.Lu() 
                            || entry.Key == UiStrings.IL() 
                            || entry.Key == UiStrings.kJ() 
                            || entry.Value == null) 
                            continue;
                        call[entry.Key] = MergeValue(
                            call.TryGetValue(entry.Key, out var existing) 
                            ? existing : null, entry.Value);
                    }
                    // Both function fields arrive as string pieces and are appended in arrival
                    // order, so "ab" followed by "cd" gives "abcd". A piece that leaves a field
                    // out leaves that field unchanged.
                    if (functionDelta != null)
                    {
                        if (MiniJson.Str(functionDelta, UiStrings.Ik()) != null)
                            function[UiStrings.Ik()] = 
                                MiniJson.Str(function, UiStrings.Ik()) 
                                + MiniJson.Str(functionDelta, UiStrings.Ik());
                        if (MiniJson.Str(functionDelta, UiStrings.LV()) != null)
                            function[UiStrings.LV()] = 
                                MiniJson.Str(function, UiStrings.LV()) 
                                + MiniJson.Str(functionDelta, UiStrings.LV());
                    }
                }
            }
        }

        /// <summary>
        /// Merges recursively only where both sides are dictionaries. It copies current, then
        /// merges each update key into the copy, so {a:{x:1}} with {a:{y:2}} gives {a:{x:1,y:2}}.
        /// In every other case, lists included, the update simply replaces current.
        /// </summary>
        private static object MergeValue(object current, object update)
        {
            if (current is Dictionary<string, object> currentMap 
                && update is Dictionary<string, object> updateMap)
            {
                var merged = new Dictionary<string, object>(currentMap);
                foreach (var kv in updateMap)
                    merged[kv.Key] = MergeValue(
                        merged.TryGetValue(kv.Key, out var existing) 
                        ? existing : null, kv.Value);
                return merged;
            }
            return update;
        }

        /// <summary>
        /// Returns the live call dictionaries inside a fresh list. Merges made later therefore
        /// still change dictionaries the caller already holds. The tool-call key is only added when
        /// at least one call exists.
        /// </summary>
        public Dictionary<string, object> ToResponse()
        {
            var message = new Dictionary<string, object>
            {
                [UiStrings.Lb()] = UiStrings.LC(),
                [UiStrings.Ld()] = text.ToString()
            };
            if (toolCalls.Count > 0)
                message[UiStrings.LU()] = toolCalls.Cast<object>().ToList();
            return new Dictionary<string, object>
            {
                [UiStrings.Ls()] = new List<object> {
                    new Dictionary<string, object> {
                        [UiStrings.LT()] = message
                    }
                }
            };
        }
    }
}
