/*
 * Builds and runs a WPF dialog that plans new Revit sheets from chosen source sheets and then
 * creates them in one transaction. Source sheets are ticked in a filtered list. A plan of number
 * and name rows is built in one of two ways: from prefix, value and suffix fields repeated a set
 * number of times per source, or from rows read out of a workbook. The plan is shown in an
 * editable grid. Each plan input change rebuilds the plan, and each number is checked against the
 * numbers already taken; rows that still clash are flagged and left out at creation. After each
 * batch the sheet list and plan are rebuilt, so a further batch in the same window starts from the
 * new numbers. The same form can also be described to, and filled from, a string-keyed dictionary
 * instead of being shown.
 */
using Autodesk.Revit.DB;
using ZensaRen.Infrastructure;
using ZensaRen.Ui;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Threading;
using Grid = System.Windows.Controls.Grid;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using TextAlignment = System.Windows.TextAlignment;
using SheetHelpers = Helpers.SheetHelpers;
using UiStrings = Localization.UiStrings;
using WpfButton = System.Windows.Controls.Button;
using WpfComboBox = System.Windows.Controls.ComboBox;

namespace ZensaRen.Commands;

/// <summary>
/// The duplicate dialog. Choose the sheets on the left, the number and name
/// pattern in the middle - or an Excel file where every row is one new
/// sheet - and preview the full list on the right before anything is made.
/// </summary>
public class DuplicateSheetsWindow : Window
{
    private const string PrefSection = "DuplicateSheets";
    private const string SameTitleBlock = "Same as the source sheet";
    private const string NoTitleBlock = "No title block";
    private const string DuplicateMode = "Duplicate";
    private const string DetailingMode = "Duplicate with Detailing";
    private const string DependentMode = "Duplicate as Dependent";

    /// <summary>
    /// Document that Existing reads sheet numbers from and DuplicateRows writes into; when it is
    /// null, Existing falls back to the numbers in _sheets.
    /// </summary>
    private readonly Document _doc;
    /// <summary>
    /// Candidate source sheets in display order; replaced by a fresh query of the document after
    /// each batch so the new sheets appear in the list.
    /// </summary>
    private List<ViewSheet> _sheets;
    /// <summary>
    /// Ids selected in the model when the dialog opened; while the selection radio is checked, only
    /// sheets in this set are listed and used as sources.
    /// </summary>
    private readonly HashSet<ElementId> _modelSelection;
    /// <summary>
    /// Ticked sheet ids, kept apart from the list's checkboxes so ticks survive filtering and every
    /// list rebuild; seeded from the model selection.
    /// </summary>
    private readonly HashSet<ElementId> _checked = new();
    private readonly List<FamilySymbol> _titleBlocks;
    private readonly Grid _layout;
    private readonly ListBox _sheetList;
    private readonly DataGrid _planGrid;
    /// <summary>
    /// Plan rows bound to the grid. It is a plain list with no change notification, so the grid is
    /// refreshed by hand after each rebuild or recheck.
    /// </summary>
    private readonly List<DupRow> _rows = new();
    private readonly TextBox _filterBox; private readonly TextBox _numberPrefix;
    private readonly TextBox _numberValue; private readonly TextBox _numberSuffix;
    private readonly TextBox _namePrefix; private readonly TextBox _nameValue;
    private readonly TextBox _nameSuffix; private readonly TextBox _countBox;
    private readonly TextBox _importPath; private readonly TextBox _importRange;
    private readonly TextBox _viewPrefix; private readonly TextBox _viewSuffix;
    private readonly TextBox _viewPrefix2; private readonly TextBox _viewSuffix2;
    private readonly ComboBox _titleBlockCombo; private readonly ComboBox _importSheetCombo;
    private readonly ComboBox _modeCombo;
    private readonly RadioButton _allSheetsRadio; private readonly RadioButton _selectionRadio;
    private readonly RadioButton _patternRadio; private readonly RadioButton _importRadio;
    private readonly CheckBox _viewsCheck; private readonly CheckBox _optionCheck1; private readonly CheckBox _optionCheck2; private readonly CheckBox _optionCheck3; private readonly CheckBox _optionCheck4;
    private readonly StackPanel _viewOptions;
    private readonly TextBlock _status;
    /// <summary>
    /// Cache of the last workbook rows and the path, sheet and range text they were read with;
    /// ReadImportRows returns the cache while that combined text is unchanged.
    /// </summary>
    private List<string[]> _importRows;
    private string _importKey;
    /// <summary>
    /// Stays false until the constructor has wired every control, so events raised during
    /// construction do not build a plan against half-made state.
    /// </summary>
    private bool _ready;

    /// <summary>
    /// Running totals over every batch made while the window was open. Problems also collects
    /// clashing rows, per-sheet failures and transaction warnings; the fields are public so they
    /// can be read after the dialog closes.
    /// </summary>
    public int Made;
    public int ViewsMade;
    public readonly List<string> Problems = new();

    public DuplicateSheetsWindow(Document doc, List<ViewSheet> sheets, List<FamilySymbol> titleBlocks, HashSet<ElementId> selected, IntPtr owner)
    {
        this._doc = doc;
        this._modelSelection = selected;
        this._sheets = sheets;
        this._titleBlocks = titleBlocks;
        // Sheets already selected in the model start out ticked.
        foreach (ElementId id in selected)
        {
            _checked.Add(id);
        }

        DockPanel root = SheetHelpers.BuildDialogFrame(this, UiStrings.By(), UiStrings.IZ(), owner);
        Width = 1220;
        Height = 830;
        MinWidth = 1000;
        MinHeight = 640;

        // Three columns: a stretching sheet list with a 260 minimum, a fixed 430-wide option form,
        // and a stretching plan grid with a 300 minimum.
        _layout = new Grid { Margin = new Thickness(10) };
        _layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 260 });
        _layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(430) });
        _layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 300 });
        root.Children.Add(_layout);

        // ---- left: sheet filter and list ----------------------------------
        DockPanel left = new();
        _filterBox = new TextBox { Padding = new Thickness(6, 3, 6, 3), BorderBrush = BetaDialog.FieldLine };
        StackPanel filter = SheetHelpers.CreateLabeledField(UiStrings.Iz(), _filterBox);
        filter.Margin = new Thickness(0, 0, 0, 6);
        DockPanel.SetDock(filter, Dock.Top);
        left.Children.Add(filter);
        Border listHeader = SheetHelpers.CreateBadge(UiStrings.iA());
        DockPanel.SetDock(listHeader, Dock.Top);
        left.Children.Add(listHeader);
        _sheetList = new ListBox { BorderBrush = BetaDialog.Action, BorderThickness = new Thickness(1, 0, 1, 1) };
        left.Children.Add(_sheetList);
        _layout.Children.Add(left);

        // ---- middle: options and the duplicate planner --------------------
        DockPanel right = new() { Margin = new Thickness(10, 0, 10, 0) };
        Grid.SetColumn(right, 1);
        _layout.Children.Add(right);

        StackPanel bottom = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0)
        };
        // Create keeps the window open for another batch. The second button creates and then
        // closes, and it is the default button, so Enter does both. Cancel closes without creating
        // and answers Esc.
        Button create = SheetHelpers.CreateDialogButton(UiStrings.ia(), true);
        create.ToolTip = UiStrings.iB();
        create.Click += OnCreateClick;
        Button close = SheetHelpers.CreateDialogButton(UiStrings.gr(), true);
        close.IsDefault = true;
        close.ToolTip = UiStrings.ib();
        close.Click += OnCreateAndCloseClick;
        Button cancel = SheetHelpers.CreateDialogButton(UiStrings.iC(), false);
        cancel.IsCancel = true;
        cancel.Click += OnCancelClick;
        bottom.Children.Add(create);
        bottom.Children.Add(close);
        bottom.Children.Add(cancel);
        DockPanel.SetDock(bottom, Dock.Bottom);
        right.Children.Add(bottom);

        _status = new TextBlock
        {
            Foreground = BetaDialog.Muted, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 8, 2, 0)
        };
        DockPanel.SetDock(_status, Dock.Bottom);
        right.Children.Add(_status);

        StackPanel opts = new();
        Border formBox = new()
        {
            Child = opts, BorderBrush = BetaDialog.Action, BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Top
        };
        right.Children.Add(formBox);

        // source sheets
        opts.Children.Add(SheetHelpers.CreateBadge(UiStrings.ic()));
        _allSheetsRadio = new RadioButton { Content = UiStrings.iD(), GroupName = UiStrings.id(), IsChecked = true, Margin = new Thickness(10, 8, 6, 4) };
        // The selection radio is only enabled when something was selected in the model, and its
        // tooltip text includes the selection count.
        _selectionRadio = new RadioButton
        {
            Content = UiStrings.iE(),
            GroupName = UiStrings.id(),
            IsEnabled = selected.Count > 0,
            Margin = new Thickness(10, 4, 6, 8),
            ToolTip = UiStrings.ie() + (selected.Count > 0 ? UiStrings.dU() + selected.Count + UiStrings.du() : UiStrings.iF())
        };
        _allSheetsRadio.Checked += OnAllSheetsChecked;
        _selectionRadio.Checked += OnSelectionChecked;
        opts.Children.Add(_allSheetsRadio);
        opts.Children.Add(_selectionRadio);

        // duplicate table planner
        opts.Children.Add(SheetHelpers.CreateBadge(UiStrings.@if()));
        // Seven columns: a 105-wide label column, then three pairs of a 6-wide gap and a star
        // column weighted 1.4, 1 and 1. Fields therefore sit in columns 2, 4 and 6, and the middle
        // one is widest; six auto-height rows.
        Grid table = new() { Margin = new Thickness(10, 4, 10, 8) };
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(105) });
        foreach (double w in new double[] { 1.4, 1, 1 })
        {
            table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
            table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w, GridUnitType.Star) });
        }
        for (int i = 0; i < 6; i++)
        {
            table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        // title block
        _titleBlockCombo = new ComboBox { Padding = new Thickness(6, 3, 6, 3) };
        _titleBlockCombo.Items.Add(UiStrings.iG());
        _titleBlockCombo.Items.Add(UiStrings.ig());
        foreach (FamilySymbol fs in _titleBlocks)
        {
            _titleBlockCombo.Items.Add(fs.FamilyName + UiStrings.dy() + fs.Name);
        }
        // Restores the last title block choice. If the stored text is no longer among the items,
        // WPF leaves SelectedItem null and the first entry is taken instead.
        _titleBlockCombo.SelectedItem = Prefs.Get(UiStrings.BY(), UiStrings.iH(), UiStrings.iG());
        if (_titleBlockCombo.SelectedItem == null)
        {
            _titleBlockCombo.SelectedIndex = 0;
        }

        _titleBlockCombo.SelectionChanged += OnTitleBlockChanged;
        // Spans all seven table columns from column 0.
        SheetHelpers.AddToGrid(table, SheetHelpers.CreateLabeledField(UiStrings.ih(), _titleBlockCombo), 0, 0, 7);

        _numberPrefix = SheetHelpers.CreatePrefTextBox(UiStrings.BY(), UiStrings.iI(), UiStrings.ii());
        _numberValue = SheetHelpers.CreatePrefTextBox(UiStrings.BY(), UiStrings.iJ(), UiStrings.ij());
        _numberSuffix = SheetHelpers.CreatePrefTextBox(UiStrings.BY(), UiStrings.iK(), UiStrings.ik());
        _namePrefix = SheetHelpers.CreatePrefTextBox(UiStrings.BY(), UiStrings.iL(), UiStrings.ii());
        _nameValue = SheetHelpers.CreatePrefTextBox(UiStrings.BY(), UiStrings.il(), UiStrings.iM());
        _nameSuffix = SheetHelpers.CreatePrefTextBox(UiStrings.BY(), UiStrings.im(), UiStrings.ik());
        AddTableRow(table, 1, UiStrings.iN(), _numberPrefix, _numberValue, _numberSuffix);
        AddTableRow(table, 2, UiStrings.@in(), _namePrefix, _nameValue, _nameSuffix);

        // Both radios share one group and read the same stored flag with opposite sense, so
        // exactly one starts checked.
        _patternRadio = new RadioButton { Content = UiStrings.iO(), GroupName = UiStrings.io(), IsChecked = !Prefs.GetBool(UiStrings.BY(), UiStrings.iP(), false), VerticalAlignment = VerticalAlignment.Center };
        _importRadio = new RadioButton
        {
            Content = UiStrings.ip(),
            GroupName = UiStrings.io(),
            IsChecked = Prefs.GetBool(UiStrings.BY(), UiStrings.iP(), false),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 0, 0)
        };
        _patternRadio.Margin = new Thickness(0, 8, 0, 4);
        SheetHelpers.AddToGrid(table, _patternRadio, 3, 0, 1);

        // Free text box; Count turns its text into the number actually used, and OnCountChanged
        // stores the raw text as typed.
        _countBox = new TextBox { Text = Prefs.Get(UiStrings.BY(), UiStrings.iQ(), UiStrings.Ei()), Width = 50, Padding = new Thickness(5, 3, 5, 3), BorderBrush = BetaDialog.FieldLine, TextAlignment = TextAlignment.Right };
        _countBox.TextChanged += OnCountChanged;
        StackPanel countBox = new()
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 8, 0, 4)
        };
        countBox.Children.Add(_countBox);
        StackPanel countButtons = new() { Margin = new Thickness(2, 0, 0, 0) };
        RepeatButton countUp = new() { Content = UiStrings.iq(), FontSize = 7, Width = 16, Height = 12, Padding = new Thickness(0) };
        RepeatButton countDown = new() { Content = UiStrings.iR(), FontSize = 7, Width = 16, Height = 12, Padding = new Thickness(0) };
        countUp.Click += OnCountUp;
        countDown.Click += OnCountDown;
        countButtons.Children.Add(countUp);
        countButtons.Children.Add(countDown);
        countBox.Children.Add(countButtons);
        // The count box spans columns 2 to 6 of row 3, beside the pattern radio.
        SheetHelpers.AddToGrid(table, countBox, 3, 2, 5);
        SheetHelpers.AddToGrid(table, _importRadio, 4, 0, 1);

        StackPanel importBox = new();
        DockPanel importPath = new() { Margin = new Thickness(0, 4, 0, 0) };
        Button browse = new() { Content = UiStrings.ir() };
        browse.Padding = new Thickness(10, 2, 10, 2);
        browse.Margin = new Thickness(6, 0, 0, 0);
        DockPanel.SetDock(browse, Dock.Right);
        importPath.Children.Add(browse);
        // Read-only, so the path only changes through Browse or the stored preference.
        _importPath = SheetHelpers.CreatePrefTextBox(UiStrings.BY(), UiStrings.iS(), UiStrings.@is());
        _importPath.IsReadOnly = true;
        importPath.Children.Add(_importPath);
        importBox.Children.Add(importPath);
        _importSheetCombo = new ComboBox { Padding = new Thickness(6, 3, 6, 3) };
        importBox.Children.Add(SheetHelpers.CreateLabeledField(UiStrings.iT(), _importSheetCombo));
        _importRange = SheetHelpers.CreatePrefTextBox(UiStrings.BY(), UiStrings.it(), UiStrings.iU());
        importBox.Children.Add(SheetHelpers.CreateLabeledField(UiStrings.iu(), _importRange));
        // The import path, sheet and range fields sit in row 4 beside the import radio, spanning
        // the same five columns as the count box.
        SheetHelpers.AddToGrid(table, importBox, 4, 2, 5);

        browse.Click += OnBrowseClick;

        opts.Children.Add(table);

        // what is carried over from the source sheet
        opts.Children.Add(SheetHelpers.CreateBadge(UiStrings.iV()));
        Grid options = new() { Margin = new Thickness(10, 6, 10, 6) };
        options.ColumnDefinitions.Add(new ColumnDefinition());
        options.ColumnDefinitions.Add(new ColumnDefinition());
        for (int i = 0; i < 3; i++)
        {
            options.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        // Five carry-over options in a two-column grid, each restoring and saving its own
        // preference; the first also enables the view duplication panel.
        _viewsCheck = Carry(UiStrings.iv(), UiStrings.iW(), 0, 0, options);
        _optionCheck1 = Carry(UiStrings.iw(), UiStrings.iX(), 0, 1, options);
        _optionCheck2 = Carry(UiStrings.ix(), UiStrings.iY(), 1, 0, options);
        _optionCheck3 = Carry(UiStrings.iy(), UiStrings.iZ(), 1, 1, options);
        _optionCheck4 = Carry(UiStrings.iz(), UiStrings.JA(), 2, 0, options);
        _optionCheck3.ToolTip = UiStrings.Ja();
        _optionCheck4.ToolTip = UiStrings.JB();
        opts.Children.Add(options);

        // how the placed views are duplicated
        opts.Children.Add(SheetHelpers.CreateBadge(UiStrings.Jb()));
        _viewOptions = new StackPanel { Margin = new Thickness(10, 4, 10, 10) };
        _modeCombo = new ComboBox { Padding = new Thickness(6, 3, 6, 3) };
        foreach (string item in new[] { UiStrings.JC(), UiStrings.Jc(), UiStrings.JD() })
        {
            _modeCombo.Items.Add(item);
        }

        // Restores the last mode; an unknown stored value leaves the selection null, and the first
        // mode is then taken.
        _modeCombo.SelectedItem = Prefs.Get(UiStrings.BY(), UiStrings.Jd(), UiStrings.JC());
        if (_modeCombo.SelectedItem == null)
        {
            _modeCombo.SelectedIndex = 0;
        }

        _modeCombo.SelectionChanged += OnModeChanged;
        _viewOptions.Children.Add(SheetHelpers.CreateLabeledField(UiStrings.JE(), _modeCombo));
        // Two rows of prefix, fixed label and suffix boxes; only the text boxes' contents reach
        // DuplicateRows, and only when views are carried over.
        Grid row5 = new() { Margin = new Thickness(0, 6, 0, 0) };
        row5.ColumnDefinitions.Add(new ColumnDefinition());
        row5.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
        row5.ColumnDefinitions.Add(new ColumnDefinition());
        row5.RowDefinitions.Add(new RowDefinition());
        row5.RowDefinitions.Add(new RowDefinition());
        _viewPrefix = SheetHelpers.CreatePrefTextBox(UiStrings.BY(), UiStrings.Je(), UiStrings.ii());
        _viewSuffix = SheetHelpers.CreatePrefTextBox(UiStrings.BY(), UiStrings.JF(), UiStrings.ik());
        _viewPrefix2 = SheetHelpers.CreatePrefTextBox(UiStrings.BY(), UiStrings.Jf(), UiStrings.ii());
        _viewSuffix2 = SheetHelpers.CreatePrefTextBox(UiStrings.BY(), UiStrings.JG(), UiStrings.ik());
        _viewPrefix.Margin = new Thickness(0, 2, 0, 4);
        _viewSuffix.Margin = new Thickness(0, 2, 0, 4);
        _viewPrefix2.Margin = new Thickness(0, 2, 0, 2);
        _viewSuffix2.Margin = new Thickness(0, 2, 0, 2);
        SheetHelpers.AddToGrid(row5, _viewPrefix, 0, 0, 1);
        SheetHelpers.AddToGrid(row5, new TextBlock { Text = UiStrings.Jg(), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }, 0, 1, 1);
        SheetHelpers.AddToGrid(row5, _viewSuffix, 0, 2, 1);
        SheetHelpers.AddToGrid(row5, _viewPrefix2, 1, 0, 1);
        SheetHelpers.AddToGrid(row5, new TextBlock { Text = UiStrings.JH(), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }, 1, 1, 1);
        SheetHelpers.AddToGrid(row5, _viewSuffix2, 1, 2, 1);
        _viewOptions.Children.Add(row5);
        opts.Children.Add(_viewOptions);

        // ---- right: the planned sheets ------------------------------------
        _planGrid = SheetHelpers.CreateDataGrid(new[]
        {
            (UiStrings.Jh(), UiStrings.JI(), false),
            (UiStrings.Ji(), UiStrings.JJ(), false)
        });
        _planGrid.ItemsSource = _rows;
        _planGrid.CellEditEnding += OnCellEditEnding;
        // Each row's tooltip says whether it clashes or names its source sheet; rows without a
        // source sheet get none.
        _planGrid.LoadingRow += (s, h) =>
        {
            if (h.Row.Item is DupRow r && r.SourceSheet != null)
            {
                h.Row.ToolTip = r.Conflict ? UiStrings.aAU() : UiStrings.aAt() + SheetHelpers.SheetLabel(r.SourceSheet);
            }
        };
        Grid.SetColumn(_planGrid, 2);
        _layout.Children.Add(_planGrid);

        // live preview
        _filterBox.TextChanged += OnFilterChanged;
        // Every plan field rebuilds the plan on each keystroke. The filter box only rebuilds the
        // list, because the plan depends on ticks and not on which sheets are visible.
        foreach (TextBox b in new[] { _numberPrefix, _numberValue, _numberSuffix, _namePrefix, _nameValue, _nameSuffix, _countBox, _importRange })
        {
            b.TextChanged += OnPlanInputChanged;
        }

        _patternRadio.Checked += OnPatternChecked;
        _importRadio.Checked += OnImportChecked;
        _importSheetCombo.SelectionChanged += OnImportSheetChanged;
        _viewsCheck.Click += OnViewsToggled;

        // LoadImportSheets runs while _ready is false, so the selection change it causes stores
        // the sheet name but builds no plan. The single first build happens once the list exists
        // and _ready is set.
        LoadImportSheets();
        RefreshList();
        _ready = true;
        RefreshDuplicatePlan();
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Puts the label in column 0 and the three boxes in columns 2, 4 and 6, skipping the gap
    /// columns.
    /// </summary>
    private static void AddTableRow(Grid g, int row, string label, TextBox prefix, TextBox number, TextBox suffix)
    {
        SheetHelpers.AddToGrid(g, new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) }, row, 0, 1);
        int c = 2;
        foreach (TextBox box in new[] { prefix, number, suffix })
        {
            box.Margin = new Thickness(0, 6, 0, 0);
            SheetHelpers.AddToGrid(g, box, row, c, 1);
            c += 2;
        }
    }

    // An option checkbox whose state is remembered the moment it changes.
    private CheckBox Carry(string text, string pref, int row, int col, Grid g)
    {
        CheckBox cb = new() { Content = text, IsChecked = Prefs.GetBool(UiStrings.BY(), pref, true), Margin = new Thickness(0, 2, 6, 2) };
        // The stored default is true, so an option never saved starts ticked. Only a user click
        // saves it; setting IsChecked from code, as ApplyForm does, raises no Click.
        cb.Click += (s, h) => Prefs.Set(UiStrings.BY(), pref, cb.IsChecked == true ? UiStrings.Ei() : UiStrings.es());
        SheetHelpers.AddToGrid(g, cb, row, col, 1);
        return cb;
    }

    /// <summary>
    /// Syncs enabled states with the current mode: the view panel follows the views checkbox, and
    /// import mode disables the pattern and count fields while enabling the import sheet and range.
    /// Browse and the path stay as they are.
    /// </summary>
    private void ApplyEnablement()
    {
        _viewOptions.IsEnabled = _viewsCheck.IsChecked == true;
        bool bulk = _importRadio.IsChecked == true;
        foreach (TextBox b in new[] { _numberPrefix, _numberValue, _numberSuffix, _namePrefix, _nameValue, _nameSuffix })
        {
            b.IsEnabled = !bulk;
        }

        _countBox.IsEnabled = !bulk;
        _importSheetCombo.IsEnabled = _importRange.IsEnabled = bulk;
    }

    /// <summary>
    /// Rebuilds the checkbox list from _sheets on every call. A sheet is skipped when the selection
    /// radio is on and the sheet was not selected in the model, or when its label lacks the trimmed
    /// filter text, compared case-insensitively. An empty filter shows every sheet.
    /// </summary>
    private void RefreshList()
    {
        string f = (_filterBox.Text ?? UiStrings.Cb()).Trim();
        _sheetList.Items.Clear();
        foreach (ViewSheet s in _sheets)
        {
            if (_selectionRadio.IsChecked == true && !_modelSelection.Contains(s.Id))
            {
                continue;
            }

            string line = SheetHelpers.SheetLabel(s);
            if (f.Length > 0 && line.IndexOf(f, StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }

            // The tick comes from _checked rather than the old checkbox, so hiding a sheet with
            // the filter does not untick it.
            CheckBox cb = new() { Content = line, IsChecked = _checked.Contains(s.Id), Margin = new Thickness(2, 3, 2, 3), Tag = s };
            // A click updates _checked first and then rebuilds the plan, which reads _checked
            // through SelectedSheets.
            cb.Click += (sender, h) =>
            {
                if (cb.IsChecked == true)
                {
                    _checked.Add(s.Id);
                }
                else
                {
                    _checked.Remove(s.Id);
                }

                RefreshDuplicatePlan();
            };
            _sheetList.Items.Add(cb);
        }
    }

    /// <summary>
    /// Keeps the order of _sheets. A sheet counts when it is ticked and, under the selection radio,
    /// was also selected in the model, so ticks outside the selection are kept but ignored.
    /// </summary>
    private List<ViewSheet> SelectedSheets()
    {
        return _sheets.Where(s => _checked.Contains(s.Id) && (_selectionRadio.IsChecked != true || _modelSelection.Contains(s.Id))).ToList();
    }

    /// <summary>
    /// Clamps to 1..50, and unparsable text gives 1. For example, "0" gives 1, "120" gives 50 and
    /// "abc" gives 1. The box can still show a larger number typed in, but the plan uses at most
    /// 50.
    /// </summary>
    private int Count()
    {
        return int.TryParse((_countBox.Text ?? UiStrings.Cb()).Trim(), out int n) ? Math.Max(1, Math.Min(50, n)) : 1;
    }

    /// <summary>
    /// Fills the sheet picker from the workbook at the current path, leaving it empty when the file
    /// does not exist. A read error is shown in the status line. The stored sheet name is restored
    /// if present, otherwise the first sheet is taken.
    /// </summary>
    private void LoadImportSheets()
    {
        string prev = Prefs.Get(UiStrings.BY(), UiStrings.Jj(), null);
        _importSheetCombo.Items.Clear();
        try
        {
            if (File.Exists(_importPath.Text))
            {
                foreach (string name in XlsxReader.SheetNames(_importPath.Text))
                {
                    _importSheetCombo.Items.Add(name);
                }
            }
        }
        catch (Exception e)
        {
            _status.Text = UiStrings.JK() + e.Message;
        }

        _importSheetCombo.SelectedItem = prev;
        if (_importSheetCombo.SelectedItem == null && _importSheetCombo.Items.Count > 0)
        {
            _importSheetCombo.SelectedIndex = 0;
        }
    }

    /// <summary>Reads the import workbook into [0] = the sheet number and [1] = the name.</summary>
    private List<string[]> ReadImportRows()
    {
        // One key joins path, workbook sheet and range, so a change to any of the three forces a
        // fresh read. The same file edited on disk is not re-read while the key stays the same.
        string key = _importPath.Text + UiStrings.EI() + _importSheetCombo.SelectedItem?.ToString() + UiStrings.EI() + _importRange.Text;
        if (key == _importKey)
        {
            return _importRows;
        }

        // The key is stored before reading, so a missing file or a failed read also caches its
        // empty or partial result until the key changes.
        _importKey = key;
        _importRows = new List<string[]>();
        try
        {
            if (!File.Exists(_importPath.Text) || _importSheetCombo.SelectedItem == null)
            {
                return _importRows;
            }

            List<string[]> rows = XlsxReader.ReadSheet(_importPath.Text, _importSheetCombo.SelectedItem?.ToString() ?? UiStrings.Cb());
            int nameCol = 0;
            int first = 0;
            // A typed cell reference sets the first column and row; otherwise
            // reading starts at the top and a header row is skipped.
            Match typed = Regex.Match((_importRange.Text ?? UiStrings.Cb()).Trim().ToUpperInvariant(), UiStrings.Jk());
            if (typed.Success)
            {
                // Group 1 is read as base-26 column letters with A as 1, then made zero-based. For
                // example, "AB" gives 1*26 + 2 = 28 and nameCol 27. Group 2 is a one-based row
                // number, so "5" gives first = 4.
                nameCol = typed.Groups[1].Value.Aggregate(0, (a, ch) => a * 26 + (ch - 'A' + 1)) - 1;
                first = int.Parse(typed.Groups[2].Value) - 1;
            }

            // Rows with a blank number cell are skipped. The name is the next cell to the right,
            // empty when the row is shorter.
            for (int i = first; i < rows.Count; i++)
            {
                string number = nameCol < rows[i].Length ? rows[i][nameCol].Trim() : UiStrings.Cb();
                if (number.Length == 0)
                {
                    continue;
                }

                string name = nameCol + 1 < rows[i].Length ? rows[i][nameCol + 1].Trim() : UiStrings.Cb();
                _importRows.Add(new[] { number, name });
            }

            // Only without a typed reference: the first row is dropped as a header when its number
            // cell, lowercased, contains the header marker text.
            if (!typed.Success && _importRows.Count > 0 && _importRows[0][0].ToLowerInvariant().Contains(UiStrings.JL()))
            {
                _importRows.RemoveAt(0);
            }
        }
        catch (Exception e)
        {
            _status.Text = UiStrings.JK() + e.Message;
        }

        return _importRows;
    }

    /// <summary>
    /// Rebuilds the planned rows from the chosen sheets, either from the
    /// number and name pattern or from the imported rows.
    /// </summary>
    private void RefreshDuplicatePlan()
    {
        // Ignores calls made before construction has finished.
        if (!_ready)
        {
            return;
        }

        // Enablement is reapplied on each rebuild because mode changes reach the plan through this
        // method.
        ApplyEnablement();
        try
        {
            // Pushes any pending grid edit into its row before the rows are cleared; errors from
            // the grid are ignored.
            _planGrid.CommitEdit(DataGridEditingUnit.Row, true);
        }
        catch { }
        _rows.Clear();
        List<ViewSheet> sources = SelectedSheets();
        // Numbers already in the document; each planned number is added as it is made, so later
        // rows see earlier ones.
        HashSet<string> used = Existing();
        if (_importRadio.IsChecked == true)
        {
            List<string[]> rows = ReadImportRows();
            // Workbook rows are shared round-robin over the sources: with 3 sources and 5 rows,
            // rows go to sources 0, 1, 2, 0, 1. With no source ticked, no row is planned. A blank
            // name falls back to the source sheet's name.
            for (int r = 0; r < rows.Count && sources.Count > 0; r++)
            {
                ViewSheet src = sources[r % sources.Count];
                string number = SheetHelpers.MakeUniqueName(rows[r][0], used);
                used.Add(number);
                _rows.Add(new DupRow { SourceSheet = src, Number = number, Name = rows[r][1].Length > 0 ? rows[r][1] : src.Name });
            }
        }
        else
        {
            int count = Count();
            int idx = 0;
            foreach (ViewSheet src in sources)
            {
                for (int n = 0; n < count; n++, idx++)
                {
                    // idx counts across all sources, so with 2 sources and a count of 3,
                    // IncrementName receives 0 to 5 rather than restarting per source. A blank
                    // value field keeps the source's own number or name, still wrapped in the
                    // prefix and suffix.
                    string number = _numberPrefix.Text + (_numberValue.Text.Trim().Length == 0 ? src.SheetNumber : SheetHelpers.IncrementName(_numberValue.Text.Trim(), idx)) + _numberSuffix.Text;
                    string name = _namePrefix.Text + (_nameValue.Text.Trim().Length == 0 ? src.Name : SheetHelpers.IncrementName(_nameValue.Text.Trim(), idx)) + _nameSuffix.Text;
                    number = SheetHelpers.MakeUniqueName(number, used);
                    used.Add(number);
                    _rows.Add(new DupRow { SourceSheet = src, Number = number, Name = name });
                }
            }
        }
        MarkConflicts();
        try
        {
            _planGrid.Items.Refresh();
        }
        catch { }
        Summary();
    }

    /// <summary>Flags empty, duplicate or already-used numbers per row.</summary>
    private void MarkConflicts()
    {
        HashSet<string> used = Existing();
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (DupRow r in _rows)
        {
            // A row clashes when its number is blank, already in the document, or a repeat within
            // the plan, compared case-insensitively. Only the second and later repeats are
            // flagged, because seen.Add succeeds for the first.
            r.Conflict = string.IsNullOrWhiteSpace(r.Number) || used.Contains(r.Number) || !seen.Add(r.Number);
        }
    }

    private HashSet<string> Existing()
    {
        // A fresh query on each call, so it reflects sheets made by earlier batches.
        return new HashSet<string>(_doc != null ? SheetHelpers.GetSheets(_doc, true).Select(s => s.SheetNumber) : _sheets.Select(s => s.SheetNumber), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes the status line. No ticked sheet wins over an empty import, and otherwise it gives
    /// the planned count with a plural ending and, when there are any, the number of clashing rows.
    /// _checked.Count also counts ticks hidden by the selection radio.
    /// </summary>
    private void Summary()
    {
        int bad = _rows.Count(r => r.Conflict);
        if (_checked.Count == 0)
        {
            _status.Text = UiStrings.Jl();
            return;
        }

        if (_importRadio.IsChecked == true && _rows.Count == 0)
        {
            _status.Text = UiStrings.JM();
            return;
        }

        _status.Text = _rows.Count + UiStrings.Jm() + (_rows.Count == 1 ? UiStrings.Cb() : UiStrings.DZ()) + UiStrings.JN() + (bad > 0 ? UiStrings.Jn() + bad + UiStrings.JO() : UiStrings.Cb());
    }

    /// <summary>
    /// Commits pending edits and rechecks clashes so hand-typed numbers are judged as well. It then
    /// creates every non-clashing row in one transaction and records each clashing row in Problems.
    /// </summary>
    private void DuplicateRows()
    {
        try
        {
            _planGrid.CommitEdit(DataGridEditingUnit.Row, true);
        }
        catch { }
        MarkConflicts();
        List<DupRow> batch = _rows.Where(r => !r.Conflict).ToList();
        foreach (DupRow r in _rows.Where(r => r.Conflict))
        {
            Problems.Add(r.Number + UiStrings.Jo());
        }

        if (batch.Count == 0)
        {
            // Stops before any transaction when nothing can be made, choosing the message by
            // whether the plan was empty or every row clashed.
            _status.Text = _rows.Count == 0 ? UiStrings.Jp() : UiStrings.JP();
            return;
        }

        // The chosen title block family, resolved up front: one resolve, not
        // one per duplicate.
        string block = _titleBlockCombo.SelectedItem?.ToString() ?? UiStrings.Cb();
        // Resolved once per batch. The first fixed combo entry gives null, and the second gives
        // InvalidElementId. Any other entry is matched against _titleBlocks by the same family,
        // separator and type text the combo was filled with; no match also gives InvalidElementId.
        ElementId tb = block == UiStrings.ig() ? ElementId.InvalidElementId
            : block != UiStrings.iG() ? _titleBlocks.FirstOrDefault(fs => fs.FamilyName + UiStrings.dy() + fs.Name == block)?.Id ?? ElementId.InvalidElementId
            : (ElementId)null;
        // The mode list holds three items: the first gives Duplicate, the second AsDependent and
        // the third WithDetailing, and any other text gives Duplicate.
        ViewDuplicateOption mode = (_modeCombo.SelectedItem?.ToString() ?? UiStrings.Cb()) == UiStrings.JD() ? ViewDuplicateOption.WithDetailing
            : (_modeCombo.SelectedItem?.ToString() ?? UiStrings.Cb()) == UiStrings.Jc() ? ViewDuplicateOption.AsDependent
            : ViewDuplicateOption.Duplicate;
        bool carry = _viewsCheck.IsChecked == true;
        int made = 0, views = 0;
        // One transaction for the whole batch, with warnings collected from it while the busy
        // indicator is up.
        using (BetaBusy.While(new WindowInteropHelper(this).Handle, UiStrings.By()))
        using (Transaction tx = new(_doc, UiStrings.JQ()))
        {
            tx.Start();
            WarningSwallower warnings = WarningSwallower.Attach(tx);
            BetaBusy.Total(batch.Count);
            foreach (DupRow r in batch)
            {
                BetaBusy.Step();
                try
                {
                    // Each sheet has its own try, so a failing row is recorded in Problems with
                    // its number and the loop goes on. The view prefixes and suffixes are passed
                    // as empty strings when views are not carried.
                    views += DuplicateSheetsCommand.DuplicateSheet(_doc, r.SourceSheet, r.Number.Trim(), r.Name ?? UiStrings.Cb(), tb, mode,
                        carry, _optionCheck2.IsChecked == true,
                        _optionCheck1.IsChecked == true, _optionCheck3.IsChecked == true, _optionCheck4.IsChecked == true,
                        carry ? _viewPrefix.Text : UiStrings.Cb(), carry ? _viewSuffix.Text : UiStrings.Cb(), carry ? _viewPrefix2.Text : UiStrings.Cb(), carry ? _viewSuffix2.Text : UiStrings.Cb(),
                        Problems);
                    made++;
                }
                catch (Exception e)
                {
                    Problems.Add(r.Number + UiStrings.dy() + e.Message);
                }
            }

            // The commit follows the loop, so sheets made before a failed row are kept. Collected
            // warnings are then added to Problems, skipping exact repeats.
            tx.Commit();
            foreach (string w in warnings.Messages)
            {
                if (!Problems.Contains(w))
                {
                    Problems.Add(w);
                }
            }
        }

        // Added to the totals, not replacing them, since Create may run several times before the
        // window closes.
        Made += made;
        ViewsMade += views;

        // New sheets join the list and the plan is rebuilt against the
        // updated numbers, so the next batch does not collide.
        _sheets = SheetHelpers.GetSheets(_doc, false);
        RefreshList();
        RefreshDuplicatePlan();
        // Set after the rebuild, so the result message replaces the summary that
        // RefreshDuplicatePlan just wrote.
        _status.Text = UiStrings.Jq() + made + UiStrings.JR() + (made == 1 ? UiStrings.Cb() : UiStrings.DZ()) + (views > 0 ? UiStrings.Jr() + views + UiStrings.JS() + (views == 1 ? UiStrings.Cb() : UiStrings.DZ()) : UiStrings.Cb()) + UiStrings.Js();
    }

    /// <summary>
    /// With TestHooks active, the overrides are applied and sheets created without showing the
    /// dialog. While Ai.AiCommands.isExecuting, only the form description is returned. A pending
    /// form in ParamQueue is cleared, applied, and its unmatched keys handed back before the dialog opens.
    /// </summary>
    public void ShowModal()
    {
        if (TestHooks.Active)
        {
            ApplyForm(TestHooks.Overrides);
            DuplicateRows();
            return;
        }

        if (Ai.AiCommands.isExecuting)
        {
            Ai.AiCommands.lastOutput = DescribeForm();
            return;
        }

        // The pending form is cleared before it is applied, so it is consumed once; the unmatched
        // keys ApplyForm returns are handed back through extraOutput.
        Dictionary<string, string> form = Ai.AiCommands.ParamQueue;
        if (form != null)
        {
            Ai.AiCommands.ParamQueue = null;
            Ai.AiCommands.extraOutput = ApplyForm(form);
        }

        ShowDialog();
    }

    /// <summary>
    /// One case-insensitive key map shared by DescribeForm and ApplyForm, so a description's keys
    /// can be sent straight back. The count box is keyed by the pattern radio's label.
    /// </summary>
    private Dictionary<string, FrameworkElement> FormFields()
    {
        return new Dictionary<string, FrameworkElement>(StringComparer.OrdinalIgnoreCase)
        {
            [UiStrings.ih()] = _titleBlockCombo, [UiStrings.JT()] = _numberPrefix, [UiStrings.Jt()] = _numberValue, [UiStrings.JU()] = _numberSuffix,
            [UiStrings.Ju()] = _namePrefix, [UiStrings.JV()] = _nameValue, [UiStrings.Jv()] = _nameSuffix, [UiStrings.iO()] = _countBox,
            [UiStrings.iv()] = _viewsCheck, [UiStrings.iw()] = _optionCheck1, [UiStrings.ix()] = _optionCheck2, [UiStrings.iy()] = _optionCheck3, [UiStrings.iz()] = _optionCheck4,
            [UiStrings.JE()] = _modeCombo, [UiStrings.JW()] = _viewPrefix, [UiStrings.Jw()] = _viewSuffix, [UiStrings.JX()] = _viewPrefix2, [UiStrings.Jx()] = _viewSuffix2
        };
    }

    /// <summary>
    /// The first entry lists up to 80 source sheet numbers. Each form field then gets an entry with
    /// its key, a kind, its current value and, for combos, up to 60 option texts. Checkboxes report
    /// one of two fixed values.
    /// </summary>
    private List<object> DescribeForm()
    {
        List<object> fields = new()
        {
            new Dictionary<string, object>
            {
                [UiStrings.Gj()] = UiStrings.BV(),
                [UiStrings.GK()] = UiStrings.JY(),
                [UiStrings.Gm()] = _sheets.Take(80).Select(s => (object)s.SheetNumber).ToList()
            }
        };
        foreach (KeyValuePair<string, FrameworkElement> kv in FormFields())
        {
            Dictionary<string, object> desc = new() { [UiStrings.Gj()] = kv.Key };
            FrameworkElement el = kv.Value;
            if (el is ComboBox combo)
            {
                desc[UiStrings.GK()] = UiStrings.GM();
                desc[UiStrings.GL()] = combo.SelectedItem?.ToString() ?? UiStrings.Cb();
                desc[UiStrings.Gm()] = combo.Items.Cast<object>().Take(60).Select(o => (object)(o?.ToString() ?? UiStrings.Cb())).ToList();
            }
            else if (el is CheckBox check)
            {
                desc[UiStrings.GK()] = UiStrings.Gk();
                desc[UiStrings.GL()] = check.IsChecked == true ? UiStrings.Ei() : UiStrings.es();
            }
            else if (el is TextBox box)
            {
                desc[UiStrings.GK()] = UiStrings.Jy();
                desc[UiStrings.GL()] = box.Text;
            }

            fields.Add(desc);
        }

        return fields;
    }

    /// <summary>
    /// Applies a key-to-text form to the controls and returns the keys that could not be used. A
    /// null form changes nothing and returns an empty list.
    /// </summary>
    private List<string> ApplyForm(Dictionary<string, string> form)
    {
        List<string> unclear = new();
        if (form == null)
        {
            return unclear;
        }

        Dictionary<string, FrameworkElement> els = FormFields();
        foreach (KeyValuePair<string, string> kv in form)
        {
            // Keys beginning with either reserved prefix are skipped without being reported.
            if (kv.Key.StartsWith(UiStrings.Ge()) || kv.Key.StartsWith(UiStrings.GF()))
            {
                continue;
            }

            if (string.Equals(kv.Key, UiStrings.BV(), StringComparison.OrdinalIgnoreCase))
            {
                // The sheet key takes comma-separated numbers, matched case-insensitively; the
                // all-sheets token ticks every sheet. Sheets are only ever added to _checked here,
                // never unticked.
                List<string> nums = kv.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
                foreach (ViewSheet s in _sheets)
                {
                    if (nums.Contains(UiStrings.GP()) || nums.Any(n => string.Equals(n, s.SheetNumber, StringComparison.OrdinalIgnoreCase)))
                    {
                        _checked.Add(s.Id);
                    }
                }

                continue;
            }

            if (!els.TryGetValue(kv.Key, out FrameworkElement el))
            {
                unclear.Add(kv.Key);
                continue;
            }

            if (el is ComboBox combo)
            {
                // An exact case-insensitive match wins; otherwise the first item containing the
                // value is taken. With no match the selection is left as it was and the key is
                // reported.
                object pick = combo.Items.Cast<object>().FirstOrDefault(o => string.Equals(o?.ToString() ?? UiStrings.Cb(), kv.Value, StringComparison.OrdinalIgnoreCase)) ?? combo.Items.Cast<object>().FirstOrDefault(o => (o?.ToString() ?? UiStrings.Cb()).IndexOf(kv.Value, StringComparison.OrdinalIgnoreCase) >= 0);
                if (pick != null)
                {
                    combo.SelectedItem = pick;
                }
                else
                {
                    unclear.Add(kv.Key);
                }
            }
            else if (el is CheckBox check)
            {
                // Only the three accepted true values tick the box; any other text unticks it. The
                // Click handlers do not run, so the preference is not saved.
                check.IsChecked = kv.Value == UiStrings.Ei() || kv.Value.Equals(UiStrings.fP(), StringComparison.OrdinalIgnoreCase) || kv.Value.Equals(UiStrings.Gt(), StringComparison.OrdinalIgnoreCase);
            }
            else if (el is TextBox box)
            {
                // Setting the text raises TextChanged, so plan fields rebuild the plan once per
                // applied key.
                box.Text = kv.Value;
            }
        }

        // Giving the count key switches to pattern mode, since the count only applies there.
        if (els.ContainsKey(UiStrings.iO()) && form.Keys.Any(k => k.Equals(UiStrings.iO(), StringComparison.OrdinalIgnoreCase)))
        {
            _patternRadio.IsChecked = true;
        }

        // The list and plan are rebuilt at the end so sheet ticks and checkbox values set above
        // are reflected.
        RefreshList();
        RefreshDuplicatePlan();
        return unclear;
    }

    private void OnCreateClick(object sender, RoutedEventArgs e)
    {
        DuplicateRows();
    }

    private void OnCreateAndCloseClick(object sender, RoutedEventArgs e)
    {
        // DuplicateRows sets the status instead of throwing when nothing can be made, so the
        // window closes either way.
        DuplicateRows();
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnAllSheetsChecked(object sender, RoutedEventArgs e)
    {
        RefreshList();
        RefreshDuplicatePlan();
    }

    private void OnSelectionChecked(object sender, RoutedEventArgs e)
    {
        RefreshList();
        RefreshDuplicatePlan();
    }

    private void OnTitleBlockChanged(object sender, SelectionChangedEventArgs e)
    {
        Prefs.Set(UiStrings.BY(), UiStrings.iH(), _titleBlockCombo.SelectedItem?.ToString() ?? UiStrings.Cb());
    }

    private void OnCountChanged(object sender, TextChangedEventArgs e)
    {
        Prefs.Set(UiStrings.BY(), UiStrings.iQ(), _countBox.Text);
    }

    private void OnCountUp(object sender, RoutedEventArgs e)
    {
        // Built on Count, so a box at its upper bound of 50 steps to 51 on screen while the plan
        // stays at 50.
        _countBox.Text = (Count() + 1).ToString();
    }

    private void OnCountDown(object sender, RoutedEventArgs e)
    {
        _countBox.Text = Math.Max(1, Count() - 1).ToString();
    }

    private void OnBrowseClick(object sender, RoutedEventArgs e)
    {
        // The dialog opens in the folder of the current file when that file still exists; any
        // error from the path is ignored.
        Microsoft.Win32.OpenFileDialog dlg = new() { Filter = UiStrings.JZ() };
        try
        {
            if (File.Exists(_importPath.Text))
            {
                dlg.InitialDirectory = Path.GetDirectoryName(_importPath.Text);
            }
        }
        catch { }

        if (dlg.ShowDialog(this).GetValueOrDefault())
        {
            _importPath.Text = dlg.FileName;
            // Choosing a file switches to import mode before reloading the sheet names, and the
            // reload's selection change rebuilds the plan from the new file.
            _importRadio.IsChecked = true;
            LoadImportSheets();
        }
    }

    private void OnModeChanged(object sender, SelectionChangedEventArgs e)
    {
        Prefs.Set(UiStrings.BY(), UiStrings.Jd(), _modeCombo.SelectedItem?.ToString() ?? UiStrings.Cb());
    }

    /// <summary>
    /// CellEditEnding fires before the edited value reaches its row, so the recheck is queued at
    /// background priority to run after the commit.
    /// </summary>
    private void OnCellEditEnding(object s, DataGridCellEditEndingEventArgs h)
    {
        Dispatcher.BeginInvoke(new Action(RecheckAfterEdit), DispatcherPriority.Background);
    }

    /// <summary>
    /// Rechecks clashes without rebuilding, so a hand-typed number is kept and only its flag and
    /// the status change.
    /// </summary>
    private void RecheckAfterEdit()
    {
        MarkConflicts();
        try
        {
            _planGrid.Items.Refresh();
        }
        catch { }
        Summary();
    }

    private void OnFilterChanged(object sender, TextChangedEventArgs e)
    {
        // Only the list changes; ticks in _checked and the plan stay as they were.
        RefreshList();
    }

    private void OnPlanInputChanged(object sender, TextChangedEventArgs e)
    {
        RefreshDuplicatePlan();
    }

    private void OnPatternChecked(object sender, RoutedEventArgs e)
    {
        // Stores the chosen mode so the next dialog opens in pattern mode.
        Prefs.Set(UiStrings.BY(), UiStrings.iP(), UiStrings.es());
        RefreshDuplicatePlan();
    }

    private void OnImportChecked(object sender, RoutedEventArgs e)
    {
        // Stores the chosen mode so the next dialog opens in import mode.
        Prefs.Set(UiStrings.BY(), UiStrings.iP(), UiStrings.Ei());
        RefreshDuplicatePlan();
    }

    private void OnImportSheetChanged(object sender, SelectionChangedEventArgs e)
    {
        // Stores the chosen workbook sheet so LoadImportSheets can restore it next time, then
        // rebuilds the plan from that sheet.
        Prefs.Set(UiStrings.BY(), UiStrings.Jj(), _importSheetCombo.SelectedItem?.ToString() ?? UiStrings.Cb());
        RefreshDuplicatePlan();
    }

    private void OnViewsToggled(object sender, RoutedEventArgs e)
    {
        // Only enablement changes; the views option is read when the batch is created.
        ApplyEnablement();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Focus starts in the filter box so typing narrows the sheet list at once.
        _filterBox.Focus();
    }
}
