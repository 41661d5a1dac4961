/*
 * Exposes a fixed table of Revit external commands so they can be listed, described and run by
 * name. Describe and Run both resolve a name through Find, then create and execute the command
 * class through Execute. They exchange data with the running command through static fields:
 * Describe sets isExecuting and reads lastOutput afterwards, while Run publishes parameters in
 * ParamQueue and then collects BetaToast.Last and extraOutput. These fields are shared by every
 * call, so calls must not overlap.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.UI;
using ZensaRen.Commands;
using ZensaRen.Infrastructure;
using ZensaRen.Ui;
using Localization;


namespace ZensaRen.Ai
{
    public static class AiCommands
    {
        /// <summary>
        /// True only while Describe is executing a command. The finally block resets it even if the
        /// command throws.
        /// </summary>
        internal static bool isExecuting;
        /// <summary>
        /// Cleared before Describe runs a command and read right after. It is cleared again once
        /// copied, so a stale value cannot reach the next description.
        /// </summary>
        internal static List<object> lastOutput;
        /// <summary>
        /// Case-insensitive string parameters for the current Run. The field is non-null only
        /// during that Run's Execute call.
        /// </summary>
        internal static Dictionary<string, string> ParamQueue;
        /// <summary>
        /// Reset to null at the start of each Run. It is reported only if it holds at least one
        /// entry afterwards.
        /// </summary>
        internal static List<string> extraOutput;

        /// <summary>
        /// Name is the primary lookup key and Title is the fallback. Several entries use the same
        /// string for both.
        /// </summary>
        private class CommandInfo
        {
            public string Name;
            public string Title;
            public string Category;
            public Type CommandType;
        }

        /// <summary>
        /// Array order decides which entry Find returns when several match, and it is also the
        /// order List reports.
        /// </summary>
        private static readonly CommandInfo[] commands = new[]
        {
            new CommandInfo { Name = UiStrings.F(), Title = UiStrings.lw(),
                CommandType = typeof(LevelsFromExcelCommand), Category = UiStrings.lX() },
            new CommandInfo { Name = UiStrings.H(), Title = UiStrings.lx(),
                CommandType = typeof(ImportCadCommand), Category = UiStrings.lY() },
            new CommandInfo { Name = UiStrings.J(), Title = UiStrings.ly(),
                CommandType = typeof(ManageCadCommand), Category = UiStrings.lZ() },
            new CommandInfo { Name = UiStrings.L(), Title = UiStrings.lz(),
                CommandType = typeof(CompareCadCommand), Category = UiStrings.MA() },
            new CommandInfo { Name = UiStrings.n(), Title = UiStrings.Ma(),
                CommandType = typeof(GridsFromCadCommand), Category = UiStrings.MB() },
            new CommandInfo { Name = UiStrings.p(), Title = UiStrings.Q(),
                CommandType = typeof(RenumberGridsCommand), Category = UiStrings.Mb() },
            new CommandInfo { Name = UiStrings.r(), Title = UiStrings.S(),
                CommandType = typeof(ExtendGridsCommand), Category = UiStrings.MC() },
            new CommandInfo { Name = UiStrings.t(), Title = UiStrings.U(),
                CommandType = typeof(ExtendLevelsCommand), Category = UiStrings.Mc() },
            new CommandInfo { Name = UiStrings.W(), Title = UiStrings.MD(),
                CommandType = typeof(DefineTypesCommand), Category = UiStrings.Md() },
            new CommandInfo { Name = UiStrings.aC(), Title = UiStrings.ME(),
                CommandType = typeof(RaftCommand), Category = UiStrings.Me() },
            new CommandInfo { Name = UiStrings.aE(), Title = UiStrings.aE(),
                CommandType = typeof(FootingsCommand), Category = UiStrings.MF() },
            new CommandInfo { Name = UiStrings.af(), Title = UiStrings.af(),
                CommandType = typeof(BlindingCommand), Category = UiStrings.Mf() },
            new CommandInfo { Name = UiStrings.aH(), Title = UiStrings.aH(),
                CommandType = typeof(PilesCommand), Category = UiStrings.MG() },
            new CommandInfo { Name = UiStrings.aN(), Title = UiStrings.Mg(),
                CommandType = typeof(ColumnsRectCommand), Category = UiStrings.MH() },
            new CommandInfo { Name = UiStrings.aP(), Title = UiStrings.Mh(),
                CommandType = typeof(ColumnsRoundCommand), Category = UiStrings.MI() },
            new CommandInfo { Name = UiStrings.aR(), Title = UiStrings.Mi(),
                CommandType = typeof(ColumnsAnyCommand), Category = UiStrings.MJ() },
            new CommandInfo { Name = UiStrings.at(), Title = UiStrings.at(),
                CommandType = typeof(BeamsCommand), Category = UiStrings.Mj() },
            new CommandInfo { Name = UiStrings.aw(), Title = UiStrings.aX(),
                CommandType = typeof(HiddenBeamsCommand), Category = UiStrings.MK() },
            new CommandInfo { Name = UiStrings.ay(), Title = UiStrings.aZ(),
                CommandType = typeof(InvertedBeamsCommand), Category = UiStrings.Mk() },
            new CommandInfo { Name = UiStrings.Ba(), Title = UiStrings.Ba(),
                CommandType = typeof(RibsCommand), Category = UiStrings.ML() },
            new CommandInfo { Name = UiStrings.BC(), Title = UiStrings.Bc(),
                CommandType = typeof(TieRibsCommand), Category = UiStrings.Ml() },
            new CommandInfo { Name = UiStrings.BE(), Title = UiStrings.BE(),
                CommandType = typeof(WallsCommand), Category = UiStrings.MM() },
            new CommandInfo { Name = UiStrings.Bf(), Title = UiStrings.Bf(),
                CommandType = typeof(SlabsCommand), Category = UiStrings.Mm() },
            new CommandInfo { Name = UiStrings.BH(), Title = UiStrings.BH(),
                CommandType = typeof(StairsCommand), Category = UiStrings.MN() },
            new CommandInfo { Name = UiStrings.BL(), Title = UiStrings.Mn(),
                CommandType = typeof(ColorByParameterCommand), Category = UiStrings.MO() },
            new CommandInfo { Name = UiStrings.BN(), Title = UiStrings.Mo(),
                CommandType = typeof(OverrideGraphicsCommand), Category = UiStrings.MP() },
            new CommandInfo { Name = UiStrings.BP(), Title = UiStrings.Bp(),
                CommandType = typeof(JoinElementsCommand), Category = UiStrings.Mp() },
            new CommandInfo { Name = UiStrings.BR(), Title = UiStrings.Br(),
                CommandType = typeof(AutoDimensionCommand), Category = UiStrings.MQ() },
            new CommandInfo { Name = UiStrings.BY(), Title = UiStrings.By(),
                CommandType = typeof(DuplicateSheetsCommand), Category = UiStrings.Mq() },
            new CommandInfo { Name = UiStrings.bA(), Title = UiStrings.ba(),
                CommandType = typeof(RenameSheetsCommand), Category = UiStrings.MR() },
            new CommandInfo { Name = UiStrings.BT(), Title = UiStrings.Bt(),
                CommandType = typeof(ExplodeViewCommand), Category = UiStrings.Mr() }
        };

        private static CommandInfo Find(string name)
        {
            // A null name is treated as UiStrings.Cb(). Both UiStrings.Ej() and UiStrings.FZ() are
            // removed and the result is trimmed before comparing.
            var searchName = (name ?? UiStrings.Cb())
                .Replace(UiStrings.Ej(), UiStrings.Cb())
                .Replace(UiStrings.FZ(), UiStrings.Cb()).Trim();
            // Names are tried first and titles second, both case-insensitively. Only
            // UiStrings.Ej() is removed from a title before comparing, and null means no entry
            // matched.
            return commands.FirstOrDefault(info => 
                    string.Equals(info.Name, searchName, 
                        StringComparison.OrdinalIgnoreCase))
                ?? commands.FirstOrDefault(info => 
                    string.Equals(info.Title.Replace(UiStrings.Ej(), UiStrings.Cb()), 
                        searchName, StringComparison.OrdinalIgnoreCase));
        }

        public static object List() => 
            commands.Select(info => 
                (object)new Dictionary<string, object> {
                    [UiStrings.kK()] = info.Name,
                    [UiStrings.lT()] = info.Title,
                    [UiStrings.abz()] = info.Category
                }).ToList();

        /// <summary>
        /// Runs the command in a describe pass and returns whatever it placed in lastOutput. The
        /// Result of that run is ignored.
        /// </summary>
        public static object Describe(
            UIApplication app, string name)
        {
            var command = Find(name);
            if (command == null)
                return new Dictionary<string, object> {
                    [UiStrings.gx()] = UiStrings.lS()
                };
            lastOutput = null;
            isExecuting = true;
            try { Execute(app, command); }
            finally { isExecuting = false; }
            // A command that left lastOutput unset produces an error entry carrying the command
            // name, not a description.
            if (lastOutput == null)
                return new Dictionary<string, object> {
                    [UiStrings.kK()] = command.Name,
                    [UiStrings.gx()] = UiStrings.ls()
                };
            var description = new Dictionary<string, object>();
            description[UiStrings.kK()] = command.Name;
            description[UiStrings.lT()] = command.Title;
            description[UiStrings.lt()] = lastOutput;
            lastOutput = null;
            return description;
        }

        /// <summary>
        /// Runs the command with the given values as string parameters. It reports the outcome, any
        /// message from BetaToast.Last and any extra output lines.
        /// </summary>
        public static object Run(
            UIApplication app, string name, 
            Dictionary<string, object> values)
        {
            var command = Find(name);
            if (command == null)
                return new Dictionary<string, object> {
                    [UiStrings.gx()] = UiStrings.lS()
                };
            var parameters = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);
            // Bools become UiStrings.Ei() or UiStrings.es(). Other values use invariant culture,
            // so 1.5 becomes "1.5" under any locale, and a null value becomes an empty string.
            // Keys that differ only in case collapse, and the later one wins.
            if (values != null)
                foreach (var kv in values)
                    parameters[kv.Key] = kv.Value is bool b 
                        ? b ? UiStrings.Ei() : UiStrings.es() 
                        : Convert.ToString(kv.Value, 
                            CultureInfo.InvariantCulture);
            ParamQueue = parameters;
            extraOutput = null;
            // Cleared first so that an earlier command's message cannot be reported for this run.
            BetaToast.Last = null;
            Result r;
            // ParamQueue is cleared in finally, so a throwing command does not leave parameters
            // behind for the next run. The exception still propagates.
            try { r = Execute(app, command); }
            finally { ParamQueue = null; }
            // Cancelled and Succeeded each map to their own status, and every other Result maps to
            // UiStrings.lU().
            var outcome = new Dictionary<string, object> {
                [UiStrings.kK()] = command.Name,
                [UiStrings.HG()] = r == Result.Cancelled 
                    ? UiStrings.lu() 
                    : r == Result.Succeeded 
                        ? UiStrings.lV() 
                        : UiStrings.lU(),
                [UiStrings.lv()] = BetaToast.Last ?? UiStrings.Cb()
            };
            if (extraOutput != null 
                && extraOutput.Count > 0)
                outcome[UiStrings.lW()] = extraOutput.Cast<object>().ToList();
            return outcome;
        }

        /// <summary>
        /// Creates a new instance for each call, so the type needs a parameterless constructor and
        /// must implement IExternalCommand for the cast to succeed.
        /// </summary>
        private static Result Execute(
            UIApplication app, CommandInfo info)
        {
            var command = (IExternalCommand)Activator
                .CreateInstance(info.CommandType);
            // The command may write to this message, but the value is discarded. Execute also
            // passes an empty ElementSet and command data built by TestRunner.
            var message = UiStrings.Cb();
            return command.Execute(
                TestRunner.CreateCommandData(app), ref message, 
                new Autodesk.Revit.DB.ElementSet());
        }
    }
}
