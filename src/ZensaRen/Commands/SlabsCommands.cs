using Autodesk.Revit.Attributes;
using UiStrings = Localization.UiStrings;

namespace ZensaRen.Commands;

/// <summary>Foundation rafts from CAD lines: only foundation slab types are offered.</summary>
[Transaction(TransactionMode.Manual)]
public class RaftCommand : SlabFromLinesCommand
{
    protected override string Title => UiStrings.ME();
    protected override string Noun => UiStrings.aC();
    protected override bool Foundation => true;
}

/// <summary>Floor slabs from CAD lines: only non-foundation floor types are offered.</summary>
[Transaction(TransactionMode.Manual)]
public class SlabsCommand : SlabFromLinesCommand
{
    protected override string Title => UiStrings.Bf();
    protected override string Noun => UiStrings.yX();
    protected override bool Foundation => false;
}
