namespace ZensaRen.Commands
{
    /// <summary>Text of the CAD column commands, looked up by its English key (placeholder: the key itself).</summary>
    internal static class Text
    {
        public static string t(string key) => key;
    }

    /// <summary>Text of the user-guide command, looked up by key (placeholder: the key itself).</summary>
    internal static class Str
    {
        public static string S(string key) => key;
    }
}

namespace ZensaRen.Infrastructure
{
    /// <summary>Markers of ViewVisibility.</summary>
    internal static class V
    {
        /// <summary>Name start of the 3-D views that are revealed along with the active view (Revit's default "{3D}" views).</summary>
        public const string AivView = "{3D";
        /// <summary>Leading marker of a problem returned by Show; dropped before the problem is listed.</summary>
        public const string Prob = "∟";
    }
}
