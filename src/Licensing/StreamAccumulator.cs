/*
 * Rebuilds a final message from events that each refer to a content block by index. A start event
 * creates either a text block or a block whose input arrives as JSON fragments. Delta events
 * append text, or append to that block's JSON buffer. A third event type records the stop reason.
 * Finish runs after the last chunk. It parses each buffered input, drops empty text blocks and
 * returns the blocks in index order together with the stop reason.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZensaRen.Infrastructure;
using Localization;


namespace Licensing
{
    internal class StreamAccumulator
    {
        /// <summary>
        /// Sorted by index, so Finish returns blocks in index order whatever order they started in.
        /// </summary>
        private readonly SortedDictionary<int, Dictionary<string, object>> blocks = new();
        /// <summary>
        /// Raw JSON text for each input block, parsed only in Finish because the fragments are not
        /// valid on their own.
        /// </summary>
        private readonly Dictionary<int, StringBuilder> jsonBuffers = new();
        private string stopReason;

        public void AddChunk(Dictionary<string, object> chunk, System.Action<string> onText)
        {
            // A chunk with no index counts as index 0.
            var index = (int)(MiniJson.Num(chunk, UiStrings.lm()) ?? 0);
            var eventType = MiniJson.Str(chunk, UiStrings.kJ());
            if (eventType == UiStrings.lN())
            {
                if (chunk.TryGetValue(UiStrings.lo(), out var blockValue) 
                    && blockValue is Dictionary<string, object> block)
                {
                    var blockType = MiniJson.Str(block, UiStrings.kJ());
                    // Only these two block types create an entry. A start event of any other type
                    // records nothing, so later deltas for that index are dropped.
                    if (blockType == UiStrings.Jy())
                        blocks[index] = new Dictionary<string, object> {
                            [UiStrings.kJ()] = UiStrings.Jy(),
                            [UiStrings.Jy()] = MiniJson.Str(block, UiStrings.Jy()) ?? UiStrings.Cb()
                        };
                    else if (blockType == UiStrings.LN())
                    {
                        blocks[index] = new Dictionary<string, object> {
                            [UiStrings.kJ()] = UiStrings.LN(),
                            [UiStrings.IL()] = MiniJson.Str(block, UiStrings.IL()),
                            [UiStrings.Ik()] = MiniJson.Str(block, UiStrings.Ik()),
                            [UiStrings.Ln()] = new Dictionary<string, object>()
                        };
                        // A repeated start event for the same index replaces both the block and
                        // its buffer, which discards earlier fragments.
                        jsonBuffers[index] = new StringBuilder();
                    }
                }
            }
            else if (eventType == UiStrings.ln())
            {
                // A delta for an index that has no started block is ignored.
                if (chunk.TryGetValue(UiStrings.lP(), out var deltaValue)
                    && deltaValue is Dictionary<string, object> delta
                    && blocks.TryGetValue(index, out var target))
                {
                    if (MiniJson.Str(delta, UiStrings.kJ()) == UiStrings.lp())
                    {
                        var text = MiniJson.Str(delta, UiStrings.Jy()) ?? UiStrings.Cb();
                        target[UiStrings.Jy()] = MiniJson.Str(target, UiStrings.Jy()) + text;
                        onText?.Invoke(text);
                    }
                    else if (MiniJson.Str(delta, UiStrings.kJ()) == UiStrings.lQ()
                        && jsonBuffers.TryGetValue(index, out var buffer))
                        buffer.Append(MiniJson.Str(delta, UiStrings.lq()));
                }
            }
            else if (eventType == UiStrings.lO())
            {
                // A later stop-reason event overwrites an earlier one. An event without a value
                // keeps the previous one.
                if (chunk.TryGetValue(UiStrings.lP(), out var messageValue)
                    && messageValue is Dictionary<string, object> message
                    && MiniJson.Str(message, UiStrings.Lm()) != null)
                    stopReason = MiniJson.Str(message, UiStrings.Lm());
            }
        }

        public Dictionary<string, object> Finish()
        {
            // If a buffer fails to parse, or parses to something other than an object, the
            // exception is swallowed and the block keeps the empty input dictionary created at
            // start.
            foreach (var kv in jsonBuffers)
                if (kv.Value.Length > 0 && blocks.TryGetValue(kv.Key, out var block))
                    try
                    {
                        if (MiniJson.Parse(kv.Value.ToString())
                            is Dictionary<string, object> input)
                            block[UiStrings.Ln()] = input;
                    }
                    catch { }
            // Text blocks with no text are dropped. All other blocks are kept, even if their input
            // stayed empty.
            var content = blocks.Values
                .Where(b => MiniJson.Str(b, UiStrings.kJ()) != UiStrings.Jy()
                    || !string.IsNullOrEmpty(MiniJson.Str(b, UiStrings.Jy())))
                .Cast<object>()
                .ToList();
            // When no stop-reason event arrived, UiStrings.lR() is used instead.
            return new Dictionary<string, object>
            {
                [UiStrings.Ld()] = content,
                [UiStrings.Lm()] = stopReason ?? UiStrings.lR()
            };
        }
    }
}
