/*
 * Builds a batch sheet-renaming dialog and, on apply, writes the new numbers and names to the
 * Revit model. Sheets move from a filtered list on the left into a queue bound to a DataGrid.
 * Every settings change reruns Transform over each queued row from its stored old values, then
 * re-flags number clashes. ApplyChanges writes all changed rows in one transaction and resets each
 * row's baseline to what the model now holds. ShowModal either runs the dialog or, under test
 * hooks or AI control, fills it from supplied inputs without showing it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using ZensaRen.Ai;
using ZensaRen.Infrastructure;
using ZensaRen.Ui;
using Binding = System.Windows.Data.Binding;
using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;

namespace ZensaRen.Commands;

/// <summary>
/// Batch-rename sheet number and/or sheet name: search a list of sheets, move them into
/// the rename list, preview how the names will look (prefix / suffix / find-replace /
/// numbering / case), then apply.
/// </summary>
public class RenameSheetsWindow : Window
{
    private const string K = "RenameSheets";
    private const string None = "Keep as typed";
    private const string Upper = "UPPER CASE";
    private const string Lower = "lower case";
    private const string TitleCase = "Title Case";

    private readonly Document _doc;
    /// <summary>
    /// The full sheet list this dialog draws from: the available list, the "selected only" filter
    /// and the clash checks all read it.
    /// </summary>
    private readonly List<ViewSheet> _all;
    /// <summary>
    /// Sheets handed in by the caller: they seed the rename queue and limit the available list when
    /// "selected only" is on.
    /// </summary>
    private readonly HashSet<ElementId> _selected;
    /// <summary>
    /// The rename queue, bound as the DataGrid's ItemsSource. It is a plain List, so every change
    /// must be followed by _list.Items.Refresh() before the grid shows it.
    /// </summary>
    private readonly List<RenameRow> _rows = new();

    private readonly Grid _root;
    private readonly ListBox _avail;
    private readonly DataGrid _list;
    private readonly TextBox _search, _prefix, _suffix, _find, _replace, _start;
    private readonly ComboBox _case;
    private readonly RadioButton _showAll, _selectedOnly;
    private readonly CheckBox _renumber, _renameNames;
    private readonly TextBlock _count;

    /// <summary>
    /// Total of fully successful row renames, added to on every apply, so repeated Apply clicks
    /// accumulate.
    /// </summary>
    public int Renamed;
    /// <summary>
    /// Messages for rows whose number or name could not be set. Entries are only ever added, never
    /// cleared.
    /// </summary>
    public readonly List<string> Problems = new();

    public RenameSheetsWindow(Document doc, List<ViewSheet> sheets, HashSet<ElementId> selected, IntPtr owner)
    {
        _doc = doc;
        _all = sheets;
        _selected = selected;

        Title = Localization.UiStrings.Jz();
        Licensing.WindowBranding.ApplyIcon(this);
        Width = 1100; Height = 720; MinWidth = 900; MinHeight = 560;
        // A zero owner handle means there is no host window to center on, so the dialog centers on
        // the screen.
        WindowStartupLocation = owner == IntPtr.Zero ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        FontFamily = new FontFamily(Localization.UiStrings.Co());
        FontSize = 12.5;
        Background = Brushes.White;
        UseLayoutRounding = true;
        // Parents the WPF window to the native host handle so it stays above that window.
        if (owner != IntPtr.Zero) new System.Windows.Interop.WindowInteropHelper(this).Owner = owner;

        var outer = new DockPanel();
        var header = new Border { Background = BetaDialog.Navy, Padding = new Thickness(16, 10, 16, 10) };
        var hs = new StackPanel();
        hs.Children.Add(new TextBlock { Text = Localization.UiStrings.ba(), Foreground = Brushes.White, FontSize = 15, FontWeight = FontWeights.SemiBold });
        hs.Children.Add(new TextBlock { Text = Localization.UiStrings.jA(), Foreground = new SolidColorBrush(Color.FromArgb(0xD9, 0xFF, 0xFF, 0xFF)), FontSize = 12 });
        header.Child = Licensing.WindowBranding.WrapWithIcon(hs);
        DockPanel.SetDock(header, Dock.Top);
        outer.Children.Add(header);

        _root = new Grid { Margin = new Thickness(12) };
        // Three columns (available list, move buttons, rename grid) over two rows: the lists
        // stretch, and the settings strip below sizes to its content.
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        outer.Children.Add(_root);
        Content = outer;

        // Left: search + available sheets.
        var left = new DockPanel();
        _search = new TextBox { Padding = new Thickness(6, 3, 6, 3), BorderBrush = BetaDialog.FieldLine };
        var searchPanel = Helpers.SheetHelpers.CreateLabeledField(Localization.UiStrings.Iz(), _search);
        searchPanel.Margin = new Thickness(0, 0, 0, 6);
        DockPanel.SetDock(searchPanel, Dock.Top);
        left.Children.Add(searchPanel);
        var availHint = Helpers.SheetHelpers.CreateBadge(Localization.UiStrings.iA());
        DockPanel.SetDock(availHint, Dock.Top);
        left.Children.Add(availHint);
        // Extended selection lets several sheets be moved at once; a double-click moves the whole
        // current selection, not only the clicked item.
        _avail = new ListBox { BorderBrush = BetaDialog.Action, BorderThickness = new Thickness(1, 0, 1, 1), SelectionMode = SelectionMode.Extended };
        _avail.MouseDoubleClick += (s, e) => AddSelected();
        left.Children.Add(_avail);
        _root.Children.Add(left);

        // Middle: move buttons.
        var mid = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        var btnAdd = Helpers.SheetHelpers.CreateToolbarButton(Localization.UiStrings.ja(), Localization.UiStrings.jB());
        btnAdd.Click += (s, e) => AddSelected();
        var btnRemove = Helpers.SheetHelpers.CreateToolbarButton(Localization.UiStrings.jb(), Localization.UiStrings.jC());
        btnRemove.Margin = new Thickness(0, 10, 0, 0);
        btnRemove.Click += (s, e) => RemoveSelected();
        mid.Children.Add(btnAdd); mid.Children.Add(btnRemove);
        Grid.SetColumn(mid, 1);
        _root.Children.Add(mid);

        // Right: the rename list.
        _list = new DataGrid
        {
            AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HorizontalGridLinesBrush = BetaDialog.Line,
            BorderBrush = BetaDialog.FieldLine, Background = BetaDialog.CreateBrush(Localization.UiStrings.Iw()),
            RowHeaderWidth = 0, SelectionMode = DataGridSelectionMode.Extended,
            ItemsSource = _rows
        };
        // Old-value columns are read-only and bound one way. New-value columns are bound two way
        // with PropertyChanged, so typed values reach the row as the user types.
        AddTextColumn(Localization.UiStrings.jc(), Localization.UiStrings.jD(), true);
        AddTextColumn(Localization.UiStrings.Jh(), Localization.UiStrings.JI(), false);
        AddTextColumn(Localization.UiStrings.jd(), Localization.UiStrings.jE(), true);
        AddTextColumn(Localization.UiStrings.Ji(), Localization.UiStrings.JJ(), false);
        var style = new Style(typeof(DataGridRow));
        // Highlights a row and adds a tooltip whenever the bound row property named by this path
        // is true.
        var trig = new DataTrigger { Binding = new Binding(Localization.UiStrings.IX()), Value = true };
        trig.Setters.Add(new Setter(BackgroundProperty, BetaDialog.CreateBrush(Localization.UiStrings.Ix())));
        trig.Setters.Add(new Setter(ToolTipProperty, Localization.UiStrings.IY()));
        style.Triggers.Add(trig);
        _list.RowStyle = style;
        // Hand edits to a cell only re-flag clashes. Recompute is not called, so the edit survives
        // until a settings change, which rebuilds every row from its old values and discards it.
        _list.CellEditEnding += (s, e) =>
        {
            // Let the binding commit first, then re-run everything (duplicate detection reads
            // all rows, so the whole list needs refreshing, not just this one).
            Dispatcher.BeginInvoke(new Action(() => { RecomputeConflicts(); try { _list.Items.Refresh(); } catch { } UpdateCount(); }), DispatcherPriority.Background);
        };
        Grid.SetColumn(_list, 2);
        _root.Children.Add(_list);

        // Bottom: settings + summary + actions, spanning all columns.
        var bottom = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetRow(bottom, 1);
        Grid.SetColumnSpan(bottom, 3);
        _root.Children.Add(bottom);

        // Settings.
        var settings = new Grid();
        settings.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        settings.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var sep = new Border { BorderBrush = BetaDialog.Action, BorderThickness = new Thickness(1), Width = 700, HorizontalAlignment = HorizontalAlignment.Left };
        sep.Child = settings;
        bottom.Children.Add(sep);

        var col1 = new StackPanel();
        col1.Children.Add(Helpers.SheetHelpers.CreateBadge(Localization.UiStrings.je()));
        _showAll = new RadioButton { Content = Localization.UiStrings.iD(), Margin = new Thickness(10, 10, 6, 6), IsChecked = true, GroupName = Localization.UiStrings.id() };
        // Disabled when the caller passed no selection, since the filter would leave the available
        // list empty.
        _selectedOnly = new RadioButton { Content = Localization.UiStrings.iE(), Margin = new Thickness(10, 6, 6, 8), GroupName = Localization.UiStrings.id(), IsEnabled = _selected.Count > 0,
            ToolTip = Localization.UiStrings.ie() + (_selected.Count > 0 ? Localization.UiStrings.dU() + _selected.Count + Localization.UiStrings.du() : Localization.UiStrings.iF()) };
        // Only Checked is handled. Switching radios always checks the other button, so each change
        // of filter triggers a repopulate.
        _showAll.Checked += (s, e) => RepopulateAvailable();
        _selectedOnly.Checked += (s, e) => RepopulateAvailable();
        col1.Children.Add(_showAll); col1.Children.Add(_selectedOnly);
        settings.Children.Add(col1);

        var col2 = new DockPanel();
        var col2Sep = Helpers.SheetHelpers.CreateBadge(Localization.UiStrings.jF());
        col2Sep.BorderBrush = BetaDialog.CreateBrush(Localization.UiStrings.jf());
        col2Sep.BorderThickness = new Thickness(1, 0, 0, 0);
        DockPanel.SetDock(col2Sep, Dock.Top);
        col2.Children.Add(col2Sep);
        var grid = new Grid { Margin = new Thickness(10, 6, 10, 8) };
        // Makes five columns (star, 12 px gap, star, gap, star); fields go in columns 0, 2 and 4
        // of two rows.
        for (int i = 0; i < 3; i++)
        {
            if (i > 0) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition());

        _prefix = Helpers.SheetHelpers.CreatePrefTextBox(Localization.UiStrings.bA(), Localization.UiStrings.jG(), null);
        _suffix = Helpers.SheetHelpers.CreatePrefTextBox(Localization.UiStrings.bA(), Localization.UiStrings.jg(), null);
        _find = Helpers.SheetHelpers.CreatePrefTextBox(Localization.UiStrings.bA(), Localization.UiStrings.jH(), null);
        _replace = Helpers.SheetHelpers.CreatePrefTextBox(Localization.UiStrings.bA(), Localization.UiStrings.jh(), null);
        _start = Helpers.SheetHelpers.CreatePrefTextBox(Localization.UiStrings.bA(), null, null);
        _case = new ComboBox { Padding = new Thickness(6, 3, 6, 3) };
        foreach (var c in new[] { Localization.UiStrings.jI(), Localization.UiStrings.ji(), Localization.UiStrings.jJ(), Localization.UiStrings.jj() })
            _case.Items.Add(c);
        // Restores the saved case mode. If the saved text matches none of the four entries,
        // SelectedItem stays null and the first entry is chosen.
        _case.SelectedItem = Prefs.Get(Localization.UiStrings.bA(), Localization.UiStrings.jK(), Localization.UiStrings.jI());
        if (_case.SelectedItem == null) _case.SelectedIndex = 0;
        // Saves the new choice before recomputing, so the next dialog opens with the same mode.
        _case.SelectionChanged += (s, e) => { Prefs.Set(Localization.UiStrings.bA(), Localization.UiStrings.jK(), _case.SelectedItem?.ToString() ?? Localization.UiStrings.Cb()); Recompute(); };

        Helpers.SheetHelpers.AddToGrid(grid, Helpers.SheetHelpers.CreateLabeledField(Localization.UiStrings.jk(), _prefix), 0, 0, 1);
        Helpers.SheetHelpers.AddToGrid(grid, Helpers.SheetHelpers.CreateLabeledField(Localization.UiStrings.jL(), _suffix), 0, 2, 1);
        Helpers.SheetHelpers.AddToGrid(grid, Helpers.SheetHelpers.CreateLabeledField(Localization.UiStrings.jl(), _case), 0, 4, 1);
        Helpers.SheetHelpers.AddToGrid(grid, Helpers.SheetHelpers.CreateLabeledField(Localization.UiStrings.jM(), _find), 1, 0, 1);
        Helpers.SheetHelpers.AddToGrid(grid, Helpers.SheetHelpers.CreateLabeledField(Localization.UiStrings.jm(), _replace), 1, 2, 1);
        _start.ToolTip = Localization.UiStrings.jN();
        Helpers.SheetHelpers.AddToGrid(grid, Helpers.SheetHelpers.CreateLabeledField(Localization.UiStrings.jn(), _start), 1, 4, 1);
        col2.Children.Add(grid);
        Grid.SetColumn(col2, 1);
        settings.Children.Add(col2);

        // Right column beside the settings: options, live summary and the action buttons.
        var sideCol = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(16, 0, 0, 0) };
        var opts = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        _renumber = new CheckBox { Content = Localization.UiStrings.jO(), IsChecked = Prefs.GetBool(Localization.UiStrings.bA(), Localization.UiStrings.jo(), true), Margin = new Thickness(0, 0, 14, 0) };
        _renameNames = new CheckBox { Content = Localization.UiStrings.jP(), IsChecked = Prefs.GetBool(Localization.UiStrings.bA(), Localization.UiStrings.jp(), true) };
        // Click, not Checked, is handled, so setting IsChecked in code does not save or recompute.
        _renumber.Click += (s, e) => { Prefs.Set(Localization.UiStrings.bA(), Localization.UiStrings.jo(), _renumber.IsChecked == true ? Localization.UiStrings.Ei() : Localization.UiStrings.es()); Recompute(); };
        _renameNames.Click += (s, e) => { Prefs.Set(Localization.UiStrings.bA(), Localization.UiStrings.jp(), _renameNames.IsChecked == true ? Localization.UiStrings.Ei() : Localization.UiStrings.es()); Recompute(); };
        opts.Children.Add(_renumber); opts.Children.Add(_renameNames);
        sideCol.Children.Add(opts);

        _count = new TextBlock { Foreground = BetaDialog.Muted, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, MaxWidth = 340, HorizontalAlignment = HorizontalAlignment.Right, TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 8, 0, 8) };
        sideCol.Children.Add(_count);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var btnApply = BetaDialog.CreateButton(Localization.UiStrings.jQ(), true, new Thickness(20, 7, 20, 7));
        btnApply.ToolTip = Localization.UiStrings.jq();
        btnApply.Click += (s, e) => ApplyChanges();
        var btnOk = BetaDialog.CreateButton(Localization.UiStrings.gr(), true, new Thickness(20, 7, 20, 7));
        btnOk.IsDefault = true; btnOk.ToolTip = Localization.UiStrings.jR();
        // OK applies, then closes. The Close button is the cancel button, so Esc closes without
        // applying, though earlier Apply clicks are already committed.
        btnOk.Click += (s, e) => { ApplyChanges(); Close(); };
        var btnClose = BetaDialog.CreateButton(Localization.UiStrings.iC(), false, new Thickness(20, 7, 20, 7));
        btnClose.IsCancel = true;
        btnClose.Click += (s, e) => Close();
        actions.Children.Add(btnApply);
        actions.Children.Add(btnOk);
        actions.Children.Add(btnClose);
        sideCol.Children.Add(actions);
        Grid.SetColumn(sideCol, 1);
        bottom.Children.Add(sideCol);

        // Recompute the preview whenever a setting changes.
        foreach (var tb in new[] { _prefix, _suffix, _find, _replace, _start }) tb.TextChanged += (s, e) => Recompute();
        _search.TextChanged += (s, e) => RepopulateAvailable();

        // Seeds the queue in the order of _all, without the natural sort that AddSelected applies.
        foreach (var sh in _all.Where(s => _selected.Contains(s.Id))) _rows.Add(MakeRow(sh));
        // Runs after seeding so queued sheets are left out of the available list, and before
        // Recompute so the first summary is shown.
        RepopulateAvailable();
        Recompute();
        Loaded += (s, e) => _search.Focus();
    }

    private void AddTextColumn(string header, string binding, bool readOnly)
    {
        // Each column takes an equal star share of the grid width.
        _list.Columns.Add(new DataGridTextColumn
        {
            Header = header, IsReadOnly = readOnly,
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            Binding = new Binding(binding) { Mode = readOnly ? BindingMode.OneWay : BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }
        });
    }

    /// <summary>A list row for a sheet at its current number and name.</summary>
    private static RenameRow MakeRow(ViewSheet sheet) => new()
    {
        Sheet = sheet, OldNumber = sheet.SheetNumber, Number = sheet.SheetNumber,
        OldName = sheet.Name, Name = sheet.Name
    };

    /// <summary>Put the available list back in sync with source + search + what is already queued.</summary>
    private void RepopulateAvailable()
    {
        // The filter is a trimmed, case-insensitive substring match against the sheet's display
        // label. For example, "a1" matches a label containing "A101", and an empty filter keeps
        // every sheet.
        string filter = (_search.Text ?? Localization.UiStrings.Cb()).Trim();
        var queued = new HashSet<ElementId>(_rows.Select(r => r.Sheet.Id));
        _avail.Items.Clear();
        foreach (var sh in _all)
        {
            // Queued sheets are hidden here so one sheet can never sit in both lists or be queued
            // twice.
            if (queued.Contains(sh.Id)) continue;
            if (_selectedOnly.IsChecked == true && !_selected.Contains(sh.Id)) continue;
            var item = new SheetListItem { Sheet = sh };
            if (filter.Length == 0 || item.ToString().IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                _avail.Items.Add(item);
        }
    }

    private void AddSelected()
    {
        // With nothing picked, the summary line shows a hint instead and the queue is left
        // unchanged.
        var picked = _avail.SelectedItems.Cast<SheetListItem>().ToList();
        if (picked.Count == 0) { _count.Text = Localization.UiStrings.jr(); return; }
        foreach (var i in picked) _rows.Add(MakeRow(i.Sheet));
        // Keep the queue sorted by current number for a predictable renumber order.
        var sorted = _rows.OrderBy(r => r.OldNumber, Helpers.NaturalSheetComparer.Instance).ToList();
        _rows.Clear();
        _rows.AddRange(sorted);
        RepopulateAvailable();
        Recompute();
    }

    private void RemoveSelected()
    {
        // Removal only dequeues the rows. The sheets themselves are untouched and reappear in the
        // available list.
        var picked = _list.SelectedItems.Cast<RenameRow>().ToList();
        if (picked.Count == 0) { _count.Text = Localization.UiStrings.jS(); return; }
        foreach (var r in picked) _rows.Remove(r);
        RepopulateAvailable();
        Recompute();
    }

    /// <summary>
    /// Derives one new value from an old one. For a number with a start value, IncrementName(start,
    /// index) replaces the old value outright and find/replace is skipped. Otherwise the find text
    /// is escaped, so regex symbols match literally, and replaced case-insensitively. Prefix and
    /// suffix wrap the result in both cases, then the case mode applies. For example, "Floor plan"
    /// with find "PLAN", replace "Layout" and prefix "A-" gives "A-Floor Layout".
    /// </summary>
    private string Transform(string name, bool isSheetNumber, int index)
    {
        string result = name;
        string start = (_start.Text ?? Localization.UiStrings.Cb()).Trim();
        if (isSheetNumber && start.Length > 0) result = Helpers.SheetHelpers.IncrementName(start, index);
        else if (_find.Text.Length > 0)
            result = Regex.Replace(result, Regex.Escape(_find.Text), ReplaceMatch, RegexOptions.IgnoreCase);

        // Prefix and suffix wrap generated numbers too: start "100" at index 2 with prefix "L" is
        // IncrementName("100", 2) with "L" in front.
        result = (_prefix.Text) + result + (_suffix.Text);

        string mode = _case.SelectedItem?.ToString() ?? Localization.UiStrings.Cb();
        // Matches the second, third and fourth case entries. Any other value, including the first,
        // leaves the text as built. Title case lowers first, so "HVAC PLAN" becomes "Hvac Plan".
        if (mode == Localization.UiStrings.ji()) result = result.ToUpperInvariant();
        else if (mode == Localization.UiStrings.jJ()) result = result.ToLowerInvariant();
        else if (mode == Localization.UiStrings.jj()) result = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(result.ToLower());
        return result;
    }

    private void Recompute()
    {
        // Guards against running before these controls are created during construction.
        if (_list == null || _case == null || _renumber == null) return;
        // Pushes any open cell edit into its row first, though the loop then overwrites that row
        // anyway.
        try { _list.CommitEdit(DataGridEditingUnit.Row, true); } catch { }
        // Every row is rebuilt from OldNumber and OldName with its queue index, so output depends
        // only on the settings and row order. Unchecked options restore the old value.
        for (int i = 0; i < _rows.Count; i++)
        {
            var r = _rows[i];
            r.Number = _renumber.IsChecked == true ? Transform(r.OldNumber, true, i) : r.OldNumber;
            r.Name = _renameNames.IsChecked == true ? Transform(r.OldName, false, i) : r.OldName;
        }
        RecomputeConflicts();
        try { _list.Items.Refresh(); } catch { }
        UpdateCount();
    }

    private void RecomputeConflicts()
    {
        // Sheets whose number is changing free up their current number. So A101 moving to A102
        // while A102 moves to A103 is allowed, and the temporary-number pass in ApplyChanges is
        // what makes that chain work.
        var renameTargets = new HashSet<ElementId>(_rows.Where(r => r.Number != r.OldNumber).Select(r => r.Sheet.Id));
        var taken = new HashSet<string>(_all.Where(s => !renameTargets.Contains(s.Id)).Select(s => s.SheetNumber), StringComparer.OrdinalIgnoreCase);
        var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A changed row clashes if its new number is blank, held by a sheet that keeps its number,
        // or already claimed by an earlier queued row. Comparison ignores case, so two rows both
        // targeting "a201" and "A201" flag the second.
        foreach (var r in _rows)
            r.Conflict = r.Number != r.OldNumber && (string.IsNullOrWhiteSpace(r.Number) || taken.Contains(r.Number) || !wanted.Add(r.Number));
    }

    /// <summary>Why a particular new number can't be taken, added to the problems after apply.</summary>
    private string NumberConflictReason(RenameRow r)
    {
        // Mirrors the tests in RecomputeConflicts: blank first, then a holder outside the
        // renumbered set. If no holder exists, the clash must be a duplicate inside the queue.
        if (string.IsNullOrWhiteSpace(r.Number)) return Localization.UiStrings.js();
        var renameTargets = new HashSet<ElementId>(_rows.Where(x => x.Number != x.OldNumber).Select(x => x.Sheet.Id));
        var holder = _all.FirstOrDefault(s => !renameTargets.Contains(s.Id) && string.Equals(s.SheetNumber, r.Number, StringComparison.OrdinalIgnoreCase));
        if (holder == null) return Localization.UiStrings.jT();
        return Localization.UiStrings.jt() + Helpers.SheetHelpers.SheetLabel(holder) + Localization.UiStrings.jU();
    }

    /// <summary>
    /// A row counts as changed if either its number or its name differs from its baseline.
    /// </summary>
    private int ChangedCount => _rows.Count(r => r.Number != r.OldNumber || r.Name != r.OldName);

    private void UpdateCount()
    {
        // Builds "changed of queued" text, adding the clash count only when there are clashes.
        int conflicts = _rows.Count(r => r.Conflict);
        _count.Text = _rows.Count == 0
            ? Localization.UiStrings.jV()
            : ChangedCount + Localization.UiStrings.HS() + _rows.Count + Localization.UiStrings.ju()
              + (conflicts > 0 ? Localization.UiStrings.Jn() + conflicts + Localization.UiStrings.JO() : Localization.UiStrings.Cb());
    }

    /// <summary>
    /// Flags are refreshed without calling Recompute, so hand-edited values in the grid are what
    /// get written.
    /// </summary>
    private void ApplyChanges()
    {
        // Commits any open cell edit so its value is part of the write.
        try { _list.CommitEdit(DataGridEditingUnit.Row, true); } catch { }
        RecomputeConflicts();
        var work = _rows.Where(r => r.Number != r.OldNumber || r.Name != r.OldName).ToList();
        // With no differing rows, a message is shown and the model is not touched.
        if (work.Count == 0) { _count.Text = Localization.UiStrings.jv(); return; }

        int done = 0;
        using (BetaBusy.While(new System.Windows.Interop.WindowInteropHelper(this).Handle, Localization.UiStrings.ba()))
        using (var t = new Transaction(_doc, Localization.UiStrings.jW()))
        {
            // One transaction covers every row and is committed even when some rows fail. The
            // temporary number joins a fixed text with the sheet's element id as an integer, so
            // each sheet gets a distinct one. Clashing rows get no temporary number and keep their
            // old one.
            t.Start();
            // Safe temporary numbers first, so a target that is another sheet's *current*
            // number does not trip the unique-number check mid-batch.
            foreach (var r in work.Where(r => r.Number != r.OldNumber && !r.Conflict))
                try { r.Sheet.SheetNumber = Localization.UiStrings.jw() + AiTools.ToInt64Id(r.Sheet.Id); } catch { }

            // The busy indicator counts every changed row, including clashing ones, which are
            // skipped but still stepped.
            BetaBusy.Total(work.Count);
            foreach (var r in work)
            {
                BetaBusy.Step();
                bool ok = true;
                if (r.Number != r.OldNumber)
                {
                    // A clashing number is never written, but the row's name change below is still
                    // tried. Such a row is not counted as done.
                    if (r.Conflict) { Problems.Add(r.OldNumber + Localization.UiStrings.jX() + r.Number + NumberConflictReason(r)); ok = false; }
                    else
                    {
                        // If the final number is rejected, the old number is restored so the sheet
                        // is not left on its temporary value.
                        try { r.Sheet.SheetNumber = r.Number; }
                        catch (Exception ex) { Problems.Add(r.OldNumber + Localization.UiStrings.dy() + ex.Message); try { r.Sheet.SheetNumber = r.OldNumber; } catch { } ok = false; }
                    }
                }
                if (r.Name != r.OldName)
                {
                    try { r.Sheet.Name = r.Name; }
                    catch (Exception ex) { Problems.Add(r.OldNumber + Localization.UiStrings.jx() + ex.Message); ok = false; }
                }
                // done counts only rows where every attempted change succeeded.
                if (ok) done++;
            }
            t.Commit();
        }
        // Later Recompute calls transform from this new baseline, so applying prefix "A-" twice
        // gives "A-A-…". Rows that failed fall back to whatever the model still holds.
        Renamed += done;

        // Adopt the model's current numbers and names as the new baseline.
        foreach (var r in _rows) { r.OldNumber = r.Number = r.Sheet.SheetNumber; r.OldName = r.Name = r.Sheet.Name; r.Conflict = false; }
        // Refresh can throw while the grid is mid-edit, and that case is ignored.
        try { _list.Items.Refresh(); } catch { }
        RepopulateAvailable();
        // Reports the success count, plus a failure count only when some changed rows did not
        // fully succeed.
        _count.Text = Localization.UiStrings.jY() + done + Localization.UiStrings.JR() + (done == 1 ? Localization.UiStrings.Cb() : Localization.UiStrings.DZ())
            + (work.Count > done ? Localization.UiStrings.ct() + (work.Count - done) + Localization.UiStrings.jy() : Localization.UiStrings.Cb())
            + Localization.UiStrings.Js();
    }

    /// <summary>Shows the dialog; under test hooks or AI control it is filled in from the given
    /// inputs, or its state is reported instead.</summary>
    public void ShowModal()
    {
        // Under test hooks the dialog is never shown: rows are queued from the overrides, then
        // applied only if TestHooks.Fill returns true.
        if (TestHooks.Active)
        {
            Fill(TestHooks.Overrides);
            if (TestHooks.Fill(_root, () => true, _ => { })) ApplyChanges();
            return;
        }
        // Under AI execution the control state is reported, with a leading entry of up to 80 sheet
        // numbers, and the dialog is neither shown nor applied.
        if (AiCommands.isExecuting)
        {
            var state = TestHooks.Describe(_root);
            state.Insert(0, new Dictionary<string, object>
            {
                [Localization.UiStrings.Gj()] = Localization.UiStrings.BV(),
                [Localization.UiStrings.GK()] = Localization.UiStrings.jZ(),
                [Localization.UiStrings.Gm()] = _all.Take(80).Select(s => (object)s.SheetNumber).ToList()
            });
            AiCommands.lastOutput = state;
            return;
        }
        // Queued parameters are cleared as soon as they are read, so they apply to only one
        // dialog.
        var criteria = AiCommands.ParamQueue;
        if (criteria != null)
        {
            AiCommands.ParamQueue = null;
            // Copied with a case-insensitive comparer so key lookups in Fill ignore case.
            var ci = new Dictionary<string, string>(criteria, StringComparer.OrdinalIgnoreCase);
            Fill(ci);
            // The sheet-list key has already been used by Fill, so it is removed before the
            // remaining keys are applied to the controls.
            ci.Remove(Localization.UiStrings.BV());
            AiCommands.extraOutput = TestHooks.Apply(_root, ci);
        }
        ShowDialog();
    }

    /// <summary>Queues the sheets whose numbers are listed (comma-separated) in the inputs.</summary>
    private void Fill(Dictionary<string, string> inputs)
    {
        // Does nothing unless the inputs hold a non-blank value under the sheet-list key.
        if (inputs == null || !inputs.TryGetValue(Localization.UiStrings.BV(), out var raw) || string.IsNullOrWhiteSpace(raw)) return;
        // For example, " A101, ,a102 " becomes ["A101", "a102"]: blank entries are dropped.
        var wanted = raw.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        foreach (var sheet in _all)
        {
            // A sheet is queued if any entry equals its number ignoring case. If the list contains
            // the entry from UiStrings.GP(), this test passes for every sheet.
            if (!wanted.Contains(Localization.UiStrings.GP()) && !wanted.Any(w => string.Equals(w, sheet.SheetNumber, StringComparison.OrdinalIgnoreCase))) continue;
            // Skip sheets that are already queued.
            if (_rows.Any(r => r.Sheet.Id == sheet.Id)) continue;
            // Appended in the order of _all without sorting, and already queued sheets are
            // skipped, so repeated calls never duplicate a row.
            _rows.Add(MakeRow(sheet));
        }
        RepopulateAvailable();
        Recompute();
    }

    /// <summary>
    /// A match evaluator returns its text verbatim, so "$1" in the replace box is inserted as typed
    /// rather than read as a group reference.
    /// </summary>
    private string ReplaceMatch(Match match) => _replace.Text;

    /// <summary>
    /// Wraps a sheet so the available list shows its label, and that same label is the text the
    /// search filter matches.
    /// </summary>
    private class SheetListItem
    {
        public ViewSheet Sheet;

        public override string ToString() => Helpers.SheetHelpers.SheetLabel(Sheet);
    }
}
