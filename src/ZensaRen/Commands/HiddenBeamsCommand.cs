/*
 * Reuses BeamsCommand with Hidden set. That swaps the size field for RibsCommand's spacing field,
 * changes the dialog subtitle and clears the TypeMaker flag. Labels, prefix and layer guesses are
 * its own.
 */
using Autodesk.Revit.Attributes;

namespace ZensaRen.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class HiddenBeamsCommand : BeamsCommand
    {
        protected override string Title { get { return Localization.UiStrings.aX(); } }
        protected override string Noun { get { return Localization.UiStrings.aCn(); } }
        protected override string Prefix { get { return Localization.UiStrings.aCO(); } }
        protected override bool Hidden { get { return true; } }
        protected override string[] LayerGuesses { get { return new[] { Localization.UiStrings.aCo(), Localization.UiStrings.aCP(), Localization.UiStrings.aCp(), Localization.UiStrings.av() }; } }
    }
}
