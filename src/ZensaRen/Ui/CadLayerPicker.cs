/*
 * Lets the user pick one CAD import in the document and one of its layers through two combo rows
 * added to a BetaDialog. At construction it collects every valid, categorized ImportInstance and
 * preselects one. The CAD combo's selection handler reloads the layer list and guesses a layer, so
 * the layers always follow the chosen CAD. Callers listen to Changed and read curves through
 * Curves, which fall back to empty lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZensaRen.Infrastructure;

namespace ZensaRen.Ui
{
    // Shared "choose a CAD link and one of its layers" plumbing: prefer the CAD link you have
    // selected in the view, then one owned by the active view; in that CAD prefer the first layer
    // matching one of the caller's guesses.
    public class CadLayerPicker
    {
        public ComboField Cad { get; }
        public ComboField Layer { get; }
        public bool HasCad { get; }

        public event Action Changed;

        public CadLayerPicker(BetaDialog dlg, UIDocument uidoc, string layerLabel, params string[] layerGuesses)
        {
            Document doc = uidoc.Document;

            List<CadItem> cads = new FilteredElementCollector(doc).OfClass(typeof(ImportInstance))
                .Cast<ImportInstance>().Where(c => c.IsValidObject && c.Category != null)
                .Select(c => new CadItem { Import = c }).ToList();
            // Lets callers tell "no CAD in the document" apart from "nothing chosen yet".
            HasCad = cads.Count > 0;

            ICollection<ElementId> selIds = uidoc.Selection.GetElementIds();
            ElementId activeView = doc.ActiveView?.Id ?? ElementId.InvalidElementId;
            // The selected CAD wins over a view-owned one; if neither exists, pick stays null and
            // nothing is preselected.
            CadItem pick = cads.FirstOrDefault(i => selIds.Contains(i.Import.Id))
                     ?? cads.FirstOrDefault(i => i.Import.OwnerViewId == activeView);

            // The select-CAD prompt is passed only when there is no preselection to show.
            Cad = dlg.Combo(Localization.UiStrings.CadFile(), pick == null ? Localization.UiStrings.SelectCad() : null);
            Layer = dlg.Combo(layerLabel, Localization.UiStrings.SelectLayer());
            // Editable with text search so a layer name can be typed; SelectedLayer reads the
            // text, not the item.
            Layer.Box.IsEditable = true;
            Layer.Box.IsTextSearchEnabled = true;
            dlg.AddRow(Cad);
            dlg.AddRow(Layer);

            Cad.Box.SelectionChanged += (s, e) =>
            {
                CadItem item = Cad.Selected<CadItem>();
                if (item == null) { return; }
                List<string> layers = CadGeometry.Layers(item.Import);
                string layer = null;
                // Guesses are tried in order, and each guess is matched against all layers before
                // the next guess. For example, guesses "WALL","A-" with layers ["A-DOOR","S-WALL"]
                // give "S-WALL".
                foreach (string guess in layerGuesses)
                {
                    layer = layers.FirstOrDefault(l => l.IndexOf(guess, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (layer != null) { break; }
                }
                Layer.SetItems(layers.Cast<object>(), layer);
                Changed?.Invoke();
            };
            Layer.Box.SelectionChanged += (s, e) => Changed?.Invoke();

            // Items must be loaded before SelectedItem is assigned below, or the assignment would
            // not match an item.
            Cad.SetItems(cads.Cast<object>(), pick?.ToString());
            if (pick != null)
            {
                Cad.Box.SelectedItem = pick; // fires the change handler above, which fills in the layers
            }
        }

        public ImportInstance SelectedCad => Cad.Selected<CadItem>()?.Import;
        public string SelectedLayer => Layer.SelectedText;

        public List<Curve> Curves()
        {
            ImportInstance cad = SelectedCad;
            string layer = SelectedLayer;
            // Returns an empty list, not null, when nothing is chosen or when extraction throws.
            if (cad == null || layer == null) { return new List<Curve>(); }
            try { return CadGeometry.Curves(cad, layer); }
            catch { return new List<Curve>(); }
        }

        public List<Curve> Curves(out List<List<Curve>> closed)
        {
            closed = new List<List<Curve>>();
            ImportInstance cad = SelectedCad;
            string layer = SelectedLayer;
            if (cad == null || layer == null) { return new List<Curve>(); }
            try
            {
                CadGeometry.Split(cad, layer, out List<Curve> curves, out closed);
                return curves;
            }
            catch { closed = new List<List<Curve>>(); return new List<Curve>(); }
        }

        private class CadItem
        {
            public ImportInstance Import;
            public override string ToString() => CadGeometry.DisplayName(Import);
        }
    }
}
