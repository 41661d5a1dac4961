using System.IO;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZensaRen.Infrastructure;

/// <summary>
/// The in-Revit test run. It is configured by the ZENSAREN_TEST environment variable naming a
/// folder that holds values.txt (key=value lines: dialog labels and "__" directives); without it
/// nothing is switched on. The commands listed under "__commands" run one by one while Revit is
/// idle, each through its own licence check, and the log, toasts and captures go to that folder.
/// </summary>
public static class TestRunner
{
    public static void Init(UIControlledApplication application)
    {
        string folder = Environment.GetEnvironmentVariable("ZENSAREN_TEST");
        string file = string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, "values.txt");
        if (file == null || !File.Exists(file)) return;

        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in File.ReadAllLines(file))
        {
            int eq = line.IndexOf('=');
            if (eq > 0) values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
        }
        TestHooks.Active = true;
        TestHooks.Overrides = values;
        TestHooks.Demo = values.ContainsKey("__demo");
        TestHooks.SetLogPath(Path.Combine(folder, "log.txt"));
        if (values.ContainsKey("__capture")) TestHooks.CaptureDirectory = folder;
        TestHooks.ToastShown = (kind, text) =>
            File.AppendAllText(Path.Combine(folder, "toasts.tsv"), TestHooks.LogContext + "\t" + kind + "\t" + text + Environment.NewLine);

        var pending = new Queue<string>((values.TryGetValue("__commands", out var names) ? names : "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        application.Idling += (sender, args) =>
        {
            if (pending.Count == 0 || sender is not UIApplication app) return;
            string name = pending.Dequeue();
            TestHooks.LogContext = TestHooks.CaptureTag = name;
            try
            {
                Type type = typeof(TestRunner).Assembly.GetType("ZensaRen.Commands." + name);
                if (type == null || Activator.CreateInstance(type) is not IExternalCommand command)
                { TestHooks.Log("ERROR", "no command " + name); return; }
                string message = "";
                Result result = command.Execute(CreateCommandData(app), ref message, new ElementSet());
                TestHooks.Log("RESULT", result + " " + message);
            }
            catch (Exception ex) { TestHooks.Log("ERROR", ex.ToString()); }
        };
    }

    /// <summary>The command data with which a command is run outside a ribbon click.</summary>
    public static ExternalCommandData CreateCommandData(UIApplication app)
    {
        var data = (ExternalCommandData)RuntimeHelpers.GetUninitializedObject(typeof(ExternalCommandData));
        data.Application = app;
        return data;
    }
}
