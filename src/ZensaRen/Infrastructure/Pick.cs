using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace ZensaRen.Infrastructure;

/// <summary>Elements of one type from the current selection, or picked by the user.</summary>
public static class Pick
{
    public static int SelectedCount<T>(UIDocument uidoc) where T : Element => Selected<T>(uidoc).Count;

    /// <summary>The preselected elements of type T; with none, the user picks them. Null when the pick is cancelled.</summary>
    public static List<T> Elements<T>(UIDocument uidoc, string prompt) where T : Element
    {
        List<T> selected = Selected<T>(uidoc);
        if (selected.Count > 0) return selected;
        try
        {
            return uidoc.Selection.PickObjects(ObjectType.Element, new OfType<T>(), prompt)
                .Select(r => uidoc.Document.GetElement(r)).OfType<T>().ToList();
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return null; }
    }

    private static List<T> Selected<T>(UIDocument uidoc) where T : Element
        => uidoc.Selection.GetElementIds().Select(id => uidoc.Document.GetElement(id)).OfType<T>().ToList();

    private sealed class OfType<T> : ISelectionFilter where T : Element
    {
        public bool AllowElement(Element elem) => elem is T;
        public bool AllowReference(Reference reference, XYZ position) => false;
    }
}
