/*
 * Reuses BeamsCommand with Inverted set. The offset is filled from the size minus the level's
 * common slab thickness until a value is typed, and a warning appears when the offset is not above
 * zero.
 */
using Autodesk.Revit.Attributes;

namespace ZensaRen.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class InvertedBeamsCommand : BeamsCommand
    {
        protected override string Title { get { return Localization.UiStrings.aZ(); } }
        protected override string Noun { get { return Localization.UiStrings.aCQ(); } }
        protected override string Prefix { get { return Localization.UiStrings.aCq(); } }
        protected override bool Inverted { get { return true; } }
        protected override string[] LayerGuesses { get { return new[] { Localization.UiStrings.aCR(), Localization.UiStrings.aCr(), Localization.UiStrings.aCS(), Localization.UiStrings.av() }; } }
    }
}
