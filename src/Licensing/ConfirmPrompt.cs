using System;
using Localization;

namespace Licensing;

/// <summary>
/// Asks the user before a change, naming the MCP client that asked for it.
/// </summary>
internal static class ConfirmPrompt
{
    /// <summary>
    /// Ask for approval before a change. 'force' is also taken for importing someone
    /// else's file.
    /// </summary>
    public static bool AskConfirm(string title, string plan, bool force = false)
    {
        // The client is named only when AiTools.ForceConfirm is set; otherwise the note is empty.
        string note = ZensaRen.Ai.AiTools.ForceConfirm ? (" (" + ClientName(ZensaRen.Ai.McpServer.LastClient) + " — don't approve repeatedly)") : "";
        // A plan starting with "import " always gets the forced prompt, whatever the caller
        // passed.
        bool forced = force || plan.StartsWith("import ");
        return ZensaRen.Ui.AiConfirmWindow.Ask(title, plan, note, forced);
    }

    static string ClientName(string client)
    {
        // Named after the MCP client that made the request. A request that named no
        // client at all keeps the generic wording.
        string name = (client ?? "").ToLowerInvariant();
        // Checks run in order, so a client name containing two tool words gets the first match.
        if (name.Contains(UiStrings.dc()))
            return UiStrings.dD();
        if (name.Contains("cursor"))
            return "Cursor";
        if (name.Contains("vscode") || name.Contains("vs-code"))
            return "VS Code";
        if (name.Contains(UiStrings.dG()) || name.Contains(UiStrings.dg()))
            return UiStrings.dH();
        if (name.Contains("gemini"))
            return "Gemini CLI";
        // An unrecognised but non-empty client name is shown as it was sent.
        return string.IsNullOrEmpty(client) ? "the client" : client;
    }
}
