using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Licensing;
using ZensaRen.Ui;
using UiStrings = Localization.UiStrings;

namespace ZensaRen.Commands;

// The licence commands run without a licence: they are how one is put in place. Info is licensed like
// every other command (without a licence, the check itself shows the licence's message).

/// <summary>Activates the licence key online, or deactivates the licence of this machine.</summary>
[Transaction(TransactionMode.Manual)]
public class OnlineLicenseCommand : IExternalCommand
{
    private const string Deactivate = "Deactivate";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        IntPtr owner = commandData.Application.MainWindowHandle;
        var dialog = new BetaDialog(UiStrings.LicenseOnlineText(), UiStrings.LicenseOnlineTip(), UiStrings.LicenseOnlineBtn(), null, owner);
        var key = dialog.Text("Licence key");
        dialog.AddHint(LicenseManager.LoadLicense().Message);
        dialog.AddFooterButton(Deactivate);
        if (!dialog.ShowModal()) return Result.Cancelled;

        var outcome = Run(key.Value, dialog.Choice == Deactivate);
        BetaToast.Show(owner, UiStrings.LicenseOnlineText(), outcome.Value, outcome.Key ? BetaToast.Kind.Success : BetaToast.Kind.Error, Status());
        return outcome.Key ? Result.Succeeded : Result.Failed;
    }

    /// <summary>Activates <paramref name="key"/>, or deactivates the cached licence; true with the server's word on success.</summary>
    internal static KeyValuePair<bool, string> Run(string key, bool deactivate)
        => (deactivate ? LicenseManager.ValidateCachedAsync() : LicenseManager.ActivateAsync(key)).GetAwaiter().GetResult();

    /// <summary>The licence status, then its renewal notice when one is due.</summary>
    internal static List<string> Status()
    {
        LicenseStatus status = LicenseManager.LoadLicense();
        var lines = new List<string> { status.Message };
        string notice = LicenseManager.BuildExpiryNotice(status);
        if (notice != null) lines.Add(notice);
        return lines;
    }
}

/// <summary>Shows this machine's fingerprint and saves a licence text pasted for it.</summary>
[Transaction(TransactionMode.Manual)]
public class OfflineLicenseCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        IntPtr owner = commandData.Application.MainWindowHandle;
        var dialog = new BetaDialog(UiStrings.LicenseOfflineText(), UiStrings.LicenseOfflineTip(), UiStrings.LicenseOfflineBtn(), null, owner);
        dialog.Text("Machine", MachineFingerprint.GetFingerprint());
        var text = dialog.Text("Licence text");
        if (!dialog.ShowModal()) return Result.Cancelled;

        bool saved = LicenseManager.TryValidate(text.Value, out string result);
        BetaToast.Show(owner, UiStrings.LicenseOfflineText(), result, saved ? BetaToast.Kind.Success : BetaToast.Kind.Error, OnlineLicenseCommand.Status());
        return saved ? Result.Succeeded : Result.Failed;
    }
}

/// <summary>The add-in's version and licence status.</summary>
[Transaction(TransactionMode.Manual)]
public class InfoCommand : LicensedCommand
{
    protected override Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        TaskDialog.Show(UiStrings.InfoText(), Describe());
        return Result.Succeeded;
    }

    internal static string Describe()
        => UiStrings.E() + " " + typeof(InfoCommand).Assembly.GetName().Version.ToString(3)
           + Environment.NewLine + string.Join(Environment.NewLine, OnlineLicenseCommand.Status());
}
