/*
 * Declares four ribbon commands that take all their behaviour from UpcomingCommand and supply only
 * a CommandName read from a UiStrings member; each class is marked to run under manual transaction
 * mode.
 */
using Autodesk.Revit.Attributes;
using UiStrings = Localization.UiStrings;

namespace ZensaRen.Commands;

// Ribbon commands whose work is still coming: each shows its notice (UpcomingCommand).

[Transaction(TransactionMode.Manual)]
public class PilesCommand : UpcomingCommand
{
    protected override string CommandName => UiStrings.aH();
}

[Transaction(TransactionMode.Manual)]
public class StairsCommand : UpcomingCommand
{
    protected override string CommandName => UiStrings.BH();
}

[Transaction(TransactionMode.Manual)]
public class TieRibsCommand : UpcomingCommand
{
    protected override string CommandName => UiStrings.Bc();
}

[Transaction(TransactionMode.Manual)]
public class ColumnsAnyCommand : UpcomingCommand
{
    protected override string CommandName => UiStrings.Mi();
}
