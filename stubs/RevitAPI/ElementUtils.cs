// Stand-in for the Revit API (RevitAPI.dll): only what ZensaRen calls.
// Moving, rotating and copying elements; geometry joins (kept as ordered pairs: the first cuts the second).
namespace Autodesk.Revit.DB
{
    public class CopyPasteOptions { }

    public static class ElementTransformUtils
    {
        private static Element Get(Document doc, ElementId id) => doc.GetElement(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist in the document.");
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation) => Get(document, elementToMove).Map(p => p + translation, 0);
        public static void MoveElements(Document document, ICollection<ElementId> elementsToMove, XYZ translation)
        {
            foreach (var id in elementsToMove) MoveElement(document, id, translation);
        }
        // A turn about the axis line's start point; the axis is taken as vertical.
        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle)
        {
            XYZ c = axis.GetEndPoint(0);
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            Get(document, elementToRotate).Map(p => new XYZ(c.X + (p.X - c.X) * cos - (p.Y - c.Y) * sin, c.Y + (p.X - c.X) * sin + (p.Y - c.Y) * cos, p.Z), angle);
        }
        /// <summary>
        /// Each element is copied on its own, so a copied hosted element keeps the original host
        /// and is not hosted on a copy made in the same call, unlike Revit, which copies the set
        /// together and rehosts inserts on copied hosts.
        /// </summary>
        public static ICollection<ElementId> CopyElements(Document document, ICollection<ElementId> elementsToCopy, XYZ translation) =>
            elementsToCopy.Select(id => { var copy = Get(document, id).CopyTo(document); copy.Map(p => p + translation, 0); return copy.Id; }).ToList();
        public static ICollection<ElementId> CopyElements(Document sourceDocument, ICollection<ElementId> elementsToCopy, Document destinationDocument, Transform transform, CopyPasteOptions options) =>
            elementsToCopy.Select(id => { var copy = Get(sourceDocument, id).CopyTo(destinationDocument); copy.Map(transform.OfPoint, 0); return copy.Id; }).ToList();
        public static ICollection<ElementId> CopyElements(View sourceView, ICollection<ElementId> elementsToCopy, View destinationView, Transform additionalTransform, CopyPasteOptions options)
        {
            var ids = CopyElements(sourceView.Document, elementsToCopy, destinationView.Document, additionalTransform ?? Transform.Identity, options);
            foreach (var id in ids) destinationView.Document.GetElement(id).OwnerViewId = destinationView.Id;
            return ids;
        }
    }

    public static class JoinGeometryUtils
    {
        private static int Find(Document doc, Element a, Element b) => doc.Joins.FindIndex(j => j.First == a.Id && j.Second == b.Id || j.First == b.Id && j.Second == a.Id);
        public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement) => Find(document, firstElement, secondElement) >= 0;
        public static ICollection<ElementId> GetJoinedElements(Document document, Element element) =>
            document.Joins.Where(j => j.First == element.Id || j.Second == element.Id).Select(j => j.First == element.Id ? j.Second : j.First).ToList();
        public static bool IsCuttingElementInJoin(Document document, Element firstElement, Element secondElement) =>
            Find(document, firstElement, secondElement) is int i && i >= 0 ? document.Joins[i].First == firstElement.Id
            : throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");
        // Joining elements that do not touch posts Revit's warning, as the real join does.
        public static void JoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            if (firstElement.Id == secondElement.Id || AreElementsJoined(document, firstElement, secondElement))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are already joined or are the same element.");
            document.Joins.Add((firstElement.Id, secondElement.Id));
            if (!new ElementIntersectsElementFilter(firstElement).PassesFilter(secondElement))
                document.PostFailure(new FailureMessage("Highlighted elements are joined but do not intersect.", FailureSeverity.Warning)
                    .SetFailingElements(new List<ElementId> { firstElement.Id, secondElement.Id }));
        }
        public static void UnjoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            int i = Find(document, firstElement, secondElement);
            if (i < 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");
            document.Joins.RemoveAt(i);
        }
        public static void SwitchJoinOrder(Document document, Element firstElement, Element secondElement)
        {
            int i = Find(document, firstElement, secondElement);
            if (i < 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");
            document.Joins[i] = (document.Joins[i].Second, document.Joins[i].First);
        }
    }
}
