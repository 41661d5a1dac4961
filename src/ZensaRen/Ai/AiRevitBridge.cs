using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Autodesk.Revit.UI;

namespace ZensaRen.Ai
{
/// <summary>
/// Runs AiTools on Revit's main thread via ExternalEvent — the only place the Revit API may be
/// touched. Callers on other threads call Run() and wait for the result.
/// </summary>
public class AiRevitBridge : IExternalEventHandler
{
    private readonly ConcurrentQueue<PendingRequest> _q = new ConcurrentQueue<PendingRequest>();
    private ExternalEvent _evt;

    private class PendingRequest
    {
        public string ToolName;
        public Dictionary<string, object> Arguments;
        public bool AllowChanges;
        public bool ForceConfirm;
        public object Result;
        public readonly ManualResetEventSlim Completed = new ManualResetEventSlim(false);
    }

    public static AiRevitBridge Create()
    {
        var b = new AiRevitBridge();
        b._evt = ExternalEvent.Create(b);
        return b;
    }

    public string GetName() { return "ZensaRen_AI"; }

    public void Execute(UIApplication app)
    {
        PendingRequest job;
        // Drains the whole queue, since one raised event can serve several Run calls.
        while (_q.TryDequeue(out job))
        {
            try
            {
                AiTools.ForceConfirm = job.ForceConfirm;
                job.Result = AiTools.Run(app, job.ToolName, job.Arguments, job.AllowChanges);
            }
            catch (System.Exception e)
            {
                job.Result = new Dictionary<string, object> { [Localization.UiStrings.gx()] = e.Message };
            }
            finally
            {
                // ForceConfirm is static, so it is reset after every job. Completed is always set,
                // even when the tool throws.
                AiTools.ForceConfirm = false;
                job.Completed.Set();
            }
        }
    }

    /// <summary>Invokes a tool on the Revit main thread; blocks the caller until it finishes.</summary>
    // forceConfirm: this invoke is an explicit user answer in the chat window, so the
    // per-call confirmation dialog would only ask the same question twice.
    public object Run(string name, Dictionary<string, object> args, bool allowChanges,
                      System.TimeSpan timeout, bool forceConfirm = false)
    {
        var job = new PendingRequest { ToolName = name, Arguments = args, AllowChanges = allowChanges, ForceConfirm = forceConfirm };
        _q.Enqueue(job);
        // The job is queued before Raise so the handler finds it. A Raise while a call is already
        // pending returns Pending and shares that call.
        ExternalEventRequest req = _evt.Raise();
        if (req != ExternalEventRequest.Accepted && req != ExternalEventRequest.Pending)
            return new Dictionary<string, object> { [Localization.UiStrings.gx()] = "Revit busy (ExternalEvent " + req + ") — try again." };
        // Must not be called on Revit's main thread. The wait would block the thread that runs
        // Execute, so the call could only end in a timeout.
        if (!job.Completed.Wait(timeout))
            return new Dictionary<string, object> { [Localization.UiStrings.gx()] = "Revit did not answer in time — it may be blocked by a modal dialog." };
        return job.Result;
    }
}
}
