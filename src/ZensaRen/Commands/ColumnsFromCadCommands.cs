/*
 * Two Revit commands reuse ColumnsFromCadCommand and differ only in the Round flag each returns.
 */
using Autodesk.Revit.Attributes;

namespace ZensaRen.Commands;

/// <summary>
/// In manual mode Revit opens no transaction, so any model changes need their own.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class ColumnsRectCommand : ColumnsFromCadCommand
{
    protected override bool Round => false;
}

[Transaction(TransactionMode.Manual)]
public class ColumnsRoundCommand : ColumnsFromCadCommand
{
    protected override bool Round => true;
}
