/*
 * Supplies the sheet-listing, selection, renaming and natural-ordering logic used by the sheet
 * commands, plus the WPF pieces their dialogs are assembled from. GetSheets orders sheets with
 * NaturalSheetComparer, so numeric runs in sheet numbers sort by value. IncrementName and
 * MakeUniqueName derive new numbers and names from existing ones. The UI helpers build a branded
 * window frame, buttons, labelled fields, preference-backed text boxes and a data grid. That grid
 * highlights any row whose bound item has a true Conflict property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZensaRen.Ui;
using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;
using TextBox = System.Windows.Controls.TextBox;
using WindowBranding = Licensing.WindowBranding;

namespace Helpers
{
    /// <summary>The sheet/numbering tools and small dialog building blocks.</summary>
    internal static class SheetHelpers
    {
        /// <summary>
        /// Returns non-template sheets, dropping placeholder sheets unless includePlaceholders is
        /// true, in natural order: for example A9 comes before A10.
        /// </summary>
        public static List<ViewSheet> GetSheets(Document doc, bool includePlaceholders)
        => new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
            .Where(s => !s.IsTemplate && (includePlaceholders || !s.IsPlaceholder))
            .OrderBy(s => s.SheetNumber, NaturalSheetComparer.Instance)
            .ToList();

        /// <summary>The selected sheets (or the active one); empty if neither is a sheet.</summary>
        public static HashSet<ElementId> GetSelectedSheetIds(UIDocument uidoc)
        {
            // Keeps only selected ids that resolve to a ViewSheet, so views or elements in the
            // selection are ignored.
            var selected = new HashSet<ElementId>(uidoc.Selection.GetElementIds().Where(id => uidoc.Document.GetElement(id) is ViewSheet));
            // The active view is used only when the selection held no sheets, so an explicit sheet
            // selection always wins.
            if (selected.Count == 0 && uidoc.ActiveView is ViewSheet v) selected.Add(v.Id);
            return selected;
        }

        public static string SheetLabel(ViewSheet s) => s.SheetNumber + " — " + s.Name;

        /// <summary>Adds the delta to the last number run (or the trailing letter); otherwise appends a suffix.</summary>
        public static string IncrementName(string value, int delta)
        {
            // A zero delta returns the input unchanged, so a zero offset never appends the
            // fallback suffix.
            if (delta == 0) return value;
            // The lazy prefix plus a digit-free tail makes the digits group the last run of
            // digits: for "A1-B2" the groups are "A1-B", "2" and "".
            var m = Regex.Match(value, @"^(.*?)(\d+)(\D*)$");
            if (m.Success)
            {
                string digits = m.Groups[2].Value;
                long n = long.Parse(digits) + delta;
                // Pads back to the original digit count, so "007" plus 1 gives "008". A longer
                // result is kept as is, so "A9" plus 1 gives "A10".
                return m.Groups[1].Value + n.ToString().PadLeft(digits.Length, '0') + m.Groups[3].Value;
            }
            if (value.Length > 0 && char.IsLetter(value[value.Length - 1]))
            {
                // Shifts the final letter by delta within its case, so "Plan B" plus 1 gives "Plan
                // C".
                int next = value[value.Length - 1] + delta;
                int max = char.IsUpper(value[value.Length - 1]) ? 'Z' : 'z';
                // Past 'Z' or 'z' this branch is skipped and the fallback below applies: "Plan Z"
                // plus 1 gives "Plan ZA2".
                if (next <= max) return value.Substring(0, value.Length - 1) + (char)next;
            }
            return value + "A" + (delta + 1); // nothing numeric to bump
        }

        /// <summary>
        /// Appends "-2", "-3" and so on until the name is not in taken: with "L1" and "L1-2" taken,
        /// the result is "L1-3". The result is not added to taken, so callers that create several
        /// names must add it themselves.
        /// </summary>
        public static string MakeUniqueName(string candidate, HashSet<string> taken)
        {
            string n = candidate; int s = 2;
            while (taken.Contains(n)) { n = candidate + "-" + s; s++; }
            return n;
        }

        public static Border CreateBadge(string text)
        {
            var b = new Border { Background = BetaDialog.Action, Padding = new Thickness(8, 4, 8, 4) };
            b.Child = new TextBlock { Text = text, Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, FontSize = 11.5 };
            return b;
        }
        public static StackPanel CreateLabeledField(string label, Control control)
        {
            var p = new StackPanel();
            p.Children.Add(new TextBlock { Text = label, Foreground = BetaDialog.Muted, Margin = new Thickness(0, 4, 0, 2) });
            p.Children.Add(control);
            return p;
        }

        /// <summary>A one-line text box whose text is kept in the preferences, with an optional placeholder.</summary>
        public static TextBox CreatePrefTextBox(string section, string key, string placeholder = null)
        {
            // With a null key the box starts empty and nothing is stored; otherwise it starts from
            // the saved value, or empty if none is saved.
            var t = new TextBox { Padding = new Thickness(5, 3, 5, 3), BorderBrush = BetaDialog.FieldLine, Text = key != null ? Prefs.Get(section, key, "") : "" };
            if (key != null)
                t.TextChanged += (s, e) => Prefs.Set(section, key, t.Text);
            if (placeholder != null) AddPlaceholder(t, placeholder);
            return t;
        }
        public static void AddPlaceholder(TextBox t, string hint)
        {
            // The hint is drawn as a non-stretched, left-centred visual brush used as the box
            // background, so it never becomes part of Text.
            var resting = new System.Windows.Media.VisualBrush(new TextBlock { Text = hint, Foreground = BetaDialog.CreateBrush(Localization.Strings.Iv()), Margin = new Thickness(5, 0, 0, 0), FontSize = 12 })
                { AlignmentX = System.Windows.Media.AlignmentX.Left, AlignmentY = System.Windows.Media.AlignmentY.Center, Stretch = System.Windows.Media.Stretch.None };
            Action update = () => t.Background = string.IsNullOrEmpty(t.Text) ? (Brush)resting : Brushes.White;
            // update runs once right away so a box that starts empty shows the hint before any
            // typing.
            t.TextChanged += (s, e) => update(); update();
            t.ToolTip = hint;
        }

        public static void AddToGrid(Grid g, UIElement el, int row, int col, int span = 1)
        {
            Grid.SetRow(el, row); Grid.SetColumn(el, col);
            // The column span is set only above 1, leaving the grid's default span of one
            // otherwise.
            if (span > 1) Grid.SetColumnSpan(el, span);
            g.Children.Add(el);
        }

        public static Button CreateToolbarButton(string text, string tip)
        {
            var b = BetaDialog.CreateButton(text, false, new Thickness(10, 4, 10, 6));
            b.MinWidth = 40; b.Margin = new Thickness(0);
            b.FontSize = 16; b.FontWeight = FontWeights.Bold;
            b.ToolTip = tip;
            return b;
        }
        public static Button CreateDialogButton(string text, bool primary)
        {
            var b = BetaDialog.CreateButton(text, primary, new Thickness(20, 7, 20, 7));
            b.MinWidth = 96;
            return b;
        }

        /// <summary>
        /// Applies the shared window settings and returns a DockPanel whose only child is the
        /// header docked to the top. Callers add the body to this panel and it fills the remaining
        /// space.
        /// </summary>
        public static DockPanel BuildDialogFrame(Window w, string tail, string sub, IntPtr owner)
        {
            w.Title = "ZensaRen — " + tail;
            WindowBranding.ApplyIcon(w);
            // With no owner handle the window is centred on the screen and no owner is set.
            w.WindowStartupLocation = owner != IntPtr.Zero ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
            w.ShowInTaskbar = false;
            w.FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            w.FontSize = 12.5; w.Background = Brushes.White;
            w.UseLayoutRounding = true;
            // Sets the native owner handle so the dialog is centred on, and stays tied to, the
            // host application window.
            if (owner != IntPtr.Zero) new System.Windows.Interop.WindowInteropHelper(w).Owner = owner;

            var root = new DockPanel();
            var header = new Border { Background = BetaDialog.Navy, Padding = new Thickness(16, 10, 16, 10) };
            var hp = new StackPanel();
            hp.Children.Add(new TextBlock { Text = tail, Foreground = Brushes.White, FontSize = 15, FontWeight = FontWeights.SemiBold });
            // The subtitle uses white at alpha 217 of 255, which makes it slightly dimmer than the
            // title.
            hp.Children.Add(new TextBlock { Text = sub, Foreground = new SolidColorBrush(Color.FromArgb(217, 255, 255, 255)), FontSize = 12 });
            header.Child = WindowBranding.WrapWithIcon(hp);
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);
            w.Content = root;
            return root;
        }

        /// <summary>Builds the grid used by the dialogs: one star-sized text column per supplied column,
        /// with rows flagged as conflicting highlighted.</summary>
        public static DataGrid CreateDataGrid(params (string, string, bool)[] columns)
        {
            var g = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
                HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HorizontalGridLinesBrush = BetaDialog.Line, BorderBrush = BetaDialog.FieldLine,
                Background = BetaDialog.CreateBrush(Localization.Strings.Iw()), RowHeaderWidth = 0, SelectionMode = DataGridSelectionMode.Extended };
            // Each tuple is header text, binding path and a read-only flag. Read-only columns bind
            // one way; editable ones bind two way and push each keystroke to the row item.
            foreach (var c in columns)
                g.Columns.Add(new DataGridTextColumn { Header = c.Item1, IsReadOnly = c.Item3, Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                    Binding = new System.Windows.Data.Binding(c.Item2) { Mode = c.Item3 ? System.Windows.Data.BindingMode.OneWay : System.Windows.Data.BindingMode.TwoWay,
                        UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged } });
            var rowStyle = new Style(typeof(DataGridRow));
            // Binds to a Conflict property on each row item. Rows whose item lacks that property
            // never match, so they are not highlighted.
            var trig = new DataTrigger { Binding = new System.Windows.Data.Binding("Conflict"), Value = true };
            trig.Setters.Add(new Setter(Control.BackgroundProperty, BetaDialog.CreateBrush("F6D8D8")));
            // The '-2' in this text matches the first suffix MakeUniqueName appends.
            trig.Setters.Add(new Setter(System.Windows.FrameworkElement.ToolTipProperty, "A sheet with this name already exists — it will get a '-2' suffix"));
            rowStyle.Triggers.Add(trig);
            g.RowStyle = rowStyle;
            return g;
        }
    }

    /// <summary>Compare numeric segments as numbers, text segments as text.</summary>
    internal class NaturalSheetComparer : IComparer<string>
    {
        public static readonly NaturalSheetComparer Instance = new NaturalSheetComparer();
        public int Compare(string a, string b)
        {
            // Splitting on a captured digit group keeps the digit runs as their own segments:
            // "A10" becomes "A", "10" and "".
            string[] pa = Regex.Split(a ?? "", @"(\d+)");
            string[] pb = Regex.Split(b ?? "", @"(\d+)");
            for (int i = 0; i < Math.Min(pa.Length, pb.Length); i++)
            {
                int c;
                long numA, numB;
                // Segments are compared as numbers only when both parse as long, so an overlong
                // digit run or a text segment falls back to ordinal case-insensitive text order.
                c = long.TryParse(pa[i], out numA) && long.TryParse(pb[i], out numB)
                    ? numA.CompareTo(numB)
                    : string.Compare(pa[i], pb[i], StringComparison.OrdinalIgnoreCase);
                if (c != 0) return c;
            }
            // When every shared segment is equal, the value with fewer segments sorts first.
            return pa.Length.CompareTo(pb.Length);
        }
    }
}
