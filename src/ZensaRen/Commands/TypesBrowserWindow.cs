/*
 * Builds a modeless WPF window that lists the element types of six fixed Revit categories with
 * their instance counts. From it the user can filter the list, place a type, select a type's
 * instances, or delete the category's unused types. Every model read or write is queued through an
 * ActionDispatcher tied to a Revit ExternalEvent. Each queued callback returns to the window
 * through Dispatcher.Invoke before it touches controls. Loaded rows are kept in allRows, which
 * LoadRows replaces on tab change or window activation and RefreshGrid filters by the search text
 * and binds to the grid. UpcomingCommand is a separate licensed command base that only shows a
 * dialog naming the command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZensaRen.Infrastructure;
using ZensaRen.Ui;
using Helpers;
using Licensing;
using Localization;

namespace ZensaRen.Commands
{
    /// <summary>
    /// Resizable Type Browser window: a category tab row, a live name / family filter,
    /// and a Type / Family / Count grid for the active tab's category. The selected
    /// type can be placed in the model (button or double-click), its instances can be
    /// selected, and the still-unused types of the category can be purged after a
    /// confirmation. Stays open across clicks and positions itself beside the Revit window.
    /// </summary>
    public class TypesBrowserWindow : System.Windows.Window
    {
        /// <summary>
        /// TabNames and TabCategories are parallel arrays indexed by the tab index, and the tab row
        /// is built from TabNames.Length, so both must keep the same length and order or
        /// TabCategories[index] reads the wrong category or goes out of range.
        /// </summary>
        private static readonly string[] TabNames = new[] { UiStrings.B7(), UiStrings.KP(), UiStrings.KQ(), UiStrings.KR(), UiStrings.KS(), UiStrings.KT() };
        private static readonly BuiltInCategory[] TabCategories = new[]
        {
            BuiltInCategory.OST_Levels, BuiltInCategory.OST_Grids, BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Walls, BuiltInCategory.OST_Windows, BuiltInCategory.OST_Doors
        };

        /// <summary>
        /// Win32 handle of the owning window; IntPtr.Zero means no owner, and then both the
        /// ownership step and PositionBesideOwner do nothing.
        /// </summary>
        private readonly IntPtr ownerHandle;

        private readonly ActionDispatcher actionDispatcher;
        private readonly TabControl tabs;
        private readonly System.Windows.Controls.TextBox searchBox;
        private readonly DataGrid typesGrid;
        private readonly TextBlock statusText;
        /// <summary>
        /// Unfiltered rows from the last completed load of the current tab; it is replaced as a
        /// whole, never edited, and PurgeUnused reads it directly, so a purge covers the whole
        /// category rather than only the filtered rows.
        /// </summary>
        private List<TypesBrowserRow> allRows = new List<TypesBrowserRow>();

        /// <summary>
        /// Fills a WindowRect with the window's screen bounds in pixels, which is why WindowRect
        /// must keep the Win32 RECT field order.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hwnd, out WindowRect rect);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hwnd, IntPtr afterWindow, int x, int y,
            int width, int height, uint flags);

        public TypesBrowserWindow(IntPtr owner)
        {
            actionDispatcher = new ActionDispatcher();
            tabs = new TabControl { Margin = new Thickness(0, 0, 0, 6) };
            searchBox = new System.Windows.Controls.TextBox
            {
                Padding = new Thickness(6, 4, 6, 4),
                BorderBrush = BetaDialog.FieldLine,
                Margin = new Thickness(0, 0, 0, 6)
            };
            typesGrid = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HorizontalGridLinesBrush = BetaDialog.Line,
                SelectionMode = DataGridSelectionMode.Single,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                BorderBrush = BetaDialog.Line,
                Background = Brushes.White,
                RowHeaderWidth = 0
            };
            statusText = new TextBlock
            {
                Foreground = BetaDialog.Muted,
                FontSize = 11.5,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 6)
            };
            ownerHandle = owner;
            Title = UiStrings.E();
            WindowBranding.ApplyIcon(this);
            Width = 460;
            Height = 620;
            MinWidth = 360;
            MinHeight = 380;
            WindowStartupLocation = WindowStartupLocation.Manual;
            ShowInTaskbar = false;
            FontFamily = new System.Windows.Media.FontFamily(UiStrings.Co());
            FontSize = 12.5;
            Background = Brushes.White;
            UseLayoutRounding = true;
            if (owner != IntPtr.Zero)
            {
                // Setting Owner on the interop helper makes the Win32 owner the owner of this WPF
                // window, so the helper itself need not be kept.
                var helper = new System.Windows.Interop.WindowInteropHelper(this) { Owner = owner };
                _ = helper;
            }

            // The dispatcher becomes the handler of its own ExternalEvent, which Enqueue uses to
            // run queued work; the event is disposed when the window closes.
            actionDispatcher.externalEvent = ExternalEvent.Create(actionDispatcher);

            // Layout order matters: header, tabs and search box dock to the top, the toolbar and
            // status text dock to the bottom, and the grid is added last so that, as the
            // DockPanel's last child, it fills the remaining space.
            var root = new DockPanel();

            var header = new Border { Background = BetaDialog.Navy, Padding = new Thickness(16, 10, 16, 10) };
            header.Child = WindowBranding.WrapWithIcon(new TextBlock
            {
                Text = UiStrings.KQ(),
                Foreground = Brushes.White,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            });
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            var content = new DockPanel { Margin = new Thickness(12) };

            for (var i = 0; i < TabNames.Length; i++)
            {
                tabs.Items.Add(new TabItem { Header = TabNames[i] });
            }

            tabs.SelectedIndex = 0;
            DockPanel.SetDock(tabs, Dock.Top);
            content.Children.Add(tabs);

            DockPanel.SetDock(searchBox, Dock.Top);
            content.Children.Add(searchBox);

            // LastChildFill is off so the purge button keeps its width at the right edge instead
            // of stretching across the toolbar.
            var toolbar = new DockPanel { LastChildFill = false };
            var insertButton = BetaDialog.CreateButton(UiStrings.Kq(), true, new Thickness(14, 4, 14, 4));
            var selectButton = BetaDialog.CreateButton(UiStrings.KR(), false, new Thickness(14, 4, 14, 4));
            var purgeButton = BetaDialog.CreateButton(UiStrings.Kr(), false, new Thickness(14, 4, 14, 4));
            insertButton.Margin = new Thickness(0, 0, 6, 0);
            selectButton.Margin = new Thickness(0);
            purgeButton.Margin = new Thickness(0);
            DockPanel.SetDock(insertButton, Dock.Left);
            DockPanel.SetDock(selectButton, Dock.Left);
            DockPanel.SetDock(purgeButton, Dock.Right);
            toolbar.Children.Add(insertButton);
            toolbar.Children.Add(selectButton);
            toolbar.Children.Add(purgeButton);
            DockPanel.SetDock(toolbar, Dock.Bottom);
            content.Children.Add(toolbar);

            DockPanel.SetDock(statusText, Dock.Bottom);
            content.Children.Add(statusText);

            typesGrid.Columns.Add(new DataGridTextColumn
            {
                Header = UiStrings.Kk(),
                Binding = new System.Windows.Data.Binding(UiStrings.JJ()),
                Width = new DataGridLength(1.3, DataGridLengthUnitType.Star)
            });
            typesGrid.Columns.Add(new DataGridTextColumn
            {
                Header = UiStrings.KS(),
                Binding = new System.Windows.Data.Binding(UiStrings.KS()),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            });
            // Centres the third column's text and switches it to BetaDialog.Error whenever the row
            // value bound by the trigger is true.
            var unusedCellStyle = new Style(typeof(TextBlock));
            unusedCellStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
            unusedCellStyle.Triggers.Add(new DataTrigger
            {
                Binding = new System.Windows.Data.Binding(UiStrings.Ks()),
                Value = true,
                Setters = { new Setter(TextBlock.ForegroundProperty, BetaDialog.Error) }
            });
            var unusedHeaderStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
            unusedHeaderStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
            typesGrid.Columns.Add(new DataGridTextColumn
            {
                Header = UiStrings.KT(),
                Binding = new System.Windows.Data.Binding(UiStrings.KT()),
                Width = new DataGridLength(84),
                ElementStyle = unusedCellStyle,
                HeaderStyle = unusedHeaderStyle
            });
            content.Children.Add(typesGrid);
            root.Children.Add(content);
            Content = root;

            // ---- Verhalten ------------------------------------------------

            tabs.SelectionChanged += (s, e) => { if (ReferenceEquals(e.Source, tabs)) LoadRows(); };
            searchBox.TextChanged += (s, e) => RefreshGrid();
            typesGrid.MouseDoubleClick += (s, e) => InsertSelected();
            insertButton.Click += (s, e) => InsertSelected();
            selectButton.Click += (s, e) => SelectInstances();
            purgeButton.Click += (s, e) => PurgeUnused();
            // Reloading on every activation refreshes the counts after the user edits the model in
            // Revit and returns to the window.
            Activated += (s, e) => LoadRows();
            Loaded += (s, e) => PositionBesideOwner();
            Closed += (s, e) => actionDispatcher.externalEvent?.Dispose();
        }

        /// <summary>
        /// Reading this property has a side effect: when no row is selected it writes a hint to the
        /// status line, so callers only need to return on null.
        /// </summary>
        private TypesBrowserRow SelectedRow
        {
            get
            {
                var row = typesGrid.SelectedItem as TypesBrowserRow;
                if (row == null)
                {
                    statusText.Text = UiStrings.Kt();
                }

                return row;
            }
        }

        /// <summary>
        /// The tab index is captured before queuing. When the result arrives, it is dropped if the
        /// user has since switched tabs; for example, a Walls load (3) finishing after a switch to
        /// Doors (5) is discarded.
        /// </summary>
        private void LoadRows()
        {
            var index = tabs.SelectedIndex;
            actionDispatcher.Enqueue(application =>
            {
                var types = CollectRows(application.ActiveUIDocument?.Document, TabCategories[index]);
                Dispatcher.Invoke(() =>
                {
                    if (index != tabs.SelectedIndex)
                    {
                        return;
                    }

                    allRows = types;
                    RefreshGrid();
                });
            });
        }

        /// <summary>
        /// Returns an empty list when no document is open. Otherwise it counts instances per type
        /// id and joins those counts onto the category's element types, ordered by family and then
        /// name with NaturalSheetComparer.
        /// </summary>
        private static List<TypesBrowserRow> CollectRows(Document document, BuiltInCategory category)
        {
            if (document == null)
            {
                return new List<TypesBrowserRow>();
            }

            // Keys are type ids as strings. Three walls sharing one type give that key a count of
            // 3, and a type with no instances finds no key and gets 0.
            var usage = new Dictionary<string, int>();
            foreach (var element in new FilteredElementCollector(document).OfCategory(category).WhereElementIsNotElementType())
            {
                var key = element.GetTypeId().ToString();
                usage[key] = usage.TryGetValue(key, out var count) ? count + 1 : 1;
            }

            return new FilteredElementCollector(document)
                .OfCategory(category).WhereElementIsElementType().OfType<ElementType>()
                .Select(t => new TypesBrowserRow
                {
                    Id = t.Id,
                    Name = t.Name,
                    Family = t.FamilyName,
                    Count = usage.TryGetValue(t.Id.ToString(), out var count) ? count : 0
                })
                .OrderBy(t => t.Family, NaturalSheetComparer.Instance)
                .ThenBy(t => t.Name, NaturalSheetComparer.Instance)
                .ToList();
        }

        /// <summary>
        /// Blank or whitespace-only search text returns allRows itself rather than a copy.
        /// Otherwise a row is kept when the text appears, case-insensitively, anywhere in its name
        /// or family.
        /// </summary>
        private List<TypesBrowserRow> FilterRows()
        {
            var text = (searchBox.Text ?? UiStrings.Cb()).Trim();
            if (text.Length == 0)
            {
                return allRows;
            }

            return allRows.Where(t => t.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0
                || t.Family.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
        }

        /// <summary>
        /// Rebinding ItemsSource drops the grid selection, so the selected type's Id is read first
        /// and the row is re-selected by Id. If the filter now hides that type, the selection ends
        /// up empty.
        /// </summary>
        private void RefreshGrid()
        {
            var selected = (typesGrid.SelectedItem as TypesBrowserRow)?.Id;
            var rows = FilterRows();
            typesGrid.ItemsSource = rows;
            if (selected != null)
            {
                typesGrid.SelectedItem = rows.FirstOrDefault(r => r.Id.Equals(selected));
            }

            // The status shows the filtered count, the total count and how many of the filtered
            // rows are flagged Unused.
            statusText.Text = rows.Count + UiStrings.HS() + allRows.Count + UiStrings.KU()
                + rows.Count(r => r.Unused) + UiStrings.Ku();
        }

        private void InsertSelected()
        {
            var row = SelectedRow;
            if (row == null)
            {
                return;
            }

            // The row is captured when the user clicks. Any exception raised while getting the
            // document or posting the placement request, such as when no document is active, is
            // caught and reported in the status line instead of escaping the handler.
            actionDispatcher.Enqueue(application =>
            {
                string error = null;
                try
                {
                    var uiDocument = application.ActiveUIDocument;
                    uiDocument.PostRequestForElementTypePlacement((ElementType)uiDocument.Document.GetElement(row.Id));
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }

                Dispatcher.Invoke(() => statusText.Text = error == null
                    ? (UiStrings.aBo() + row.Name + UiStrings.aBP())
                    : (UiStrings.aBO() + error));
            });
        }

        private void SelectInstances()
        {
            var row = SelectedRow;
            if (row == null)
            {
                return;
            }

            // The index is captured now so the collector queries the category of the tab that was
            // active when the button was pressed.
            var index = tabs.SelectedIndex;
            actionDispatcher.Enqueue(application =>
            {
                var uiDocument = application.ActiveUIDocument;
                // Only instances of the current tab's category whose type id equals the row's Id
                // are gathered. An empty result still replaces the selection and so clears it.
                var ids = new FilteredElementCollector(uiDocument.Document)
                    .OfCategory(TabCategories[index]).WhereElementIsNotElementType()
                    .Where(e => e.GetTypeId().Equals(row.Id))
                    .Select(e => e.Id).ToList();
                uiDocument.Selection.SetElementIds(ids);
                Dispatcher.Invoke(() => statusText.Text = ids.Count + UiStrings.aBp() + row.Name + UiStrings.aBQ());
            });
        }

        private void PurgeUnused()
        {
            // Works on the rows from the last load. A type that became used since then is skipped
            // when the delete runs.
            var unused = allRows.Where(t => t.Unused).ToList();
            if (unused.Count == 0)
            {
                statusText.Text = UiStrings.KV();
                return;
            }

            // The confirmation lists at most twelve names; for example, 15 unused types show
            // twelve names plus a remainder of 3.
            var names = string.Join(UiStrings.bV(), unused.Take(12).Select(t => t.Name))
                + (unused.Count > 12 ? UiStrings.Kv() + (unused.Count - 12) + UiStrings.dz() : UiStrings.Cb());
            if (MessageBox.Show(this, UiStrings.KW() + unused.Count + UiStrings.Kw()
                + TabNames[tabs.SelectedIndex] + UiStrings.KX()
                + names + UiStrings.Kx(), UiStrings.KQ(), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            var index = tabs.SelectedIndex;
            actionDispatcher.Enqueue(application =>
            {
                var document = application.ActiveUIDocument.Document;
                // The usage is recounted inside the API callback, because the model may have
                // changed since the rows were loaded.
                var stillUnused = new HashSet<ElementId>(CollectRows(document, TabCategories[index])
                    .Where(r => r.Unused).Select(r => r.Id));
                int removed = 0, skipped = 0;
                using (var transaction = new Transaction(document, UiStrings.aBq()))
                {
                    transaction.Start();
                    WarningSwallower.Attach(transaction);
                    foreach (var row in unused)
                    {
                        if (!stillUnused.Contains(row.Id))
                        {
                            skipped++;
                            continue;
                        }

                        // The family's symbol ids are read fresh on each pass, so deletions
                        // earlier in the loop count. A family with three unused types loses two,
                        // and the third then sees a count of 1 and is kept.
                        var t = document.GetElement(row.Id) as FamilySymbol;
                        if (t != null && t.Family.GetFamilySymbolIds().Count <= 1)
                        {
                            skipped++;
                            continue;
                        }

                        // A failed delete counts as skipped, so the remaining deletions still run
                        // and the transaction still commits.
                        try
                        {
                            document.Delete(row.Id);
                            removed++;
                        }
                        catch (Exception)
                        {
                            skipped++;
                        }
                    }

                    transaction.Commit();
                }

                // LoadRows queues a reload of the current tab so the grid reflects the deletions,
                // and the status line reports removed and skipped counts.
                Dispatcher.Invoke(() =>
                {
                    LoadRows();
                    statusText.Text = UiStrings.xs() + removed + UiStrings.aBR()
                        + (skipped > 0 ? UiStrings.Ej() + skipped + UiStrings.aBr() : UiStrings.Cb());
                });
            });
        }

        // ---- window sits beside the owner ----------------------------------

        private void PositionBesideOwner()
        {
            var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // Both rectangles are needed; if there is no owner or either call fails, the window
            // stays where WPF placed it.
            if (ownerHandle == IntPtr.Zero || !GetWindowRect(ownerHandle, out var ownerRect) || !GetWindowRect(handle, out var windowRect))
            {
                return;
            }

            const uint noSize = 0x0001, noZOrder = 0x0004, noActivate = 0x0010;
            const int gap = 24;
            // The window's right edge is set 24 px inside the owner's right edge and 170 px below
            // its top. With an owner Right of 1920 and a window width of 460, x comes to 1436. The
            // flags keep the current size, keep the z-order and avoid activating the window.
            SetWindowPos(handle, IntPtr.Zero,
                ownerRect.Right - (windowRect.Right - windowRect.Left) - gap,
                ownerRect.Top + 170,
                0, 0, noSize | noZOrder | noActivate);
        }

        private struct WindowRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }

    /// <summary>
    /// Base for commands whose ExecuteLicensed override shows a TaskDialog titled with CommandName,
    /// appending a fixed text from UiStrings, and reports success; subclasses supply only the name.
    /// </summary>
    public abstract class UpcomingCommand : LicensedCommand
    {
        protected abstract string CommandName { get; }

        protected override Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            TaskDialog.Show(CommandName, CommandName + UiStrings.aBS());
            return Result.Succeeded;
        }
    }
}
