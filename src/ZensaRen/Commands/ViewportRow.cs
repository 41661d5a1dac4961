/*
 * Grid row for one viewport: internal fields keep elements and load-time values, public properties
 * hold edits, and HasChanges compares them, treating null and empty titles alike.
 */
using Autodesk.Revit.DB;

namespace ZensaRen.Commands;

public class ViewportRow
{
    internal Viewport ViewportElement;
    internal View ViewElement;
    internal string OriginalViewName;
    internal string OriginalTitle;
    internal string OriginalDetail;

    public string ViewName { get; set; }
    public string Title { get; set; }
    public string Detail { get; set; }
    public bool Conflict { get; set; }

    internal bool HasChanges()
        => ViewName != OriginalViewName
        || (Title ?? "") != (OriginalTitle ?? "")
        || Detail != OriginalDetail;
}
