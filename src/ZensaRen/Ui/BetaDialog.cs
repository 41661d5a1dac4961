/*
 * Builds a fixed-width modal WPF window with a dark header band, a body of labelled input fields
 * arranged in rows, and a footer holding a status pill and Cancel/action buttons. Callers create
 * fields through the factory methods, place them with AddRow, and then call ShowModal and read the
 * fields' values once it returns. Each field persists its value through Prefs under the dialog's
 * prefsKey and the field's own prefsName. AddRow registers each field's validator, and the action
 * button closes the dialog only when every registered validator passes. Before any window is
 * shown, ShowModal can hand the body panel to TestHooks or AiCommands instead.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using ZensaRen.Ai;
using ZensaRen.Infrastructure;
using Licensing;
using Localization;

namespace ZensaRen.Ui;

/// <summary>Main-thread modal. Rows hold fields; <see cref="ShowModal"/> blocks
/// and then the caller reads each field's value.</summary>
public class BetaDialog : Window
{
    /// <summary>
    /// Shared static brushes are built once from UiStrings colour strings and frozen by
    /// CreateBrush, so every dialog and field reuses the same instances.
    /// </summary>
    public static readonly Brush Navy = CreateBrush(UiStrings.dQ());
    public static readonly Brush Action = CreateBrush(UiStrings.dq());
    public static readonly Brush ActionHover = CreateBrush(UiStrings.dR());
    public static readonly Brush Muted = CreateBrush(UiStrings.dr());
    public static readonly Brush Line = CreateBrush(UiStrings.dS());
    public static readonly Brush FieldLine = CreateBrush(UiStrings.ds());
    public static readonly Brush Error = CreateBrush(UiStrings.dT());
    public static readonly Brush FooterBg = CreateBrush(UiStrings.dt());

    /// <summary>
    /// fields is the dialog body and footer is the right-hand button group; AddFooterButton inserts
    /// into footer after construction.
    /// </summary>
    private readonly StackPanel fields, footer;
    /// <summary>
    /// Filled only by AddRow, so ValidateAll checks only fields that were placed through AddRow.
    /// </summary>
    private readonly List<Func<bool>> validators = new();
    private readonly string prefsKey;
    private readonly IntPtr owner;
    private readonly string title;
    /// <summary>
    /// When non-null, AddSection, AddRow, AddHint, AddCheck and AddElement append here instead of
    /// to the body.
    /// </summary>
    private System.Windows.Controls.Panel sink;

    /// <summary>
    /// Set by a footer button from AddFooterButton or by the TestHooks callback; it stays null when
    /// the main action button closes the dialog.
    /// </summary>
    public string Choice { get; private set; }

    public BetaDialog(string title, string subtitle, string actionText,
        string prefsKey, IntPtr ownerHandle)
    {
        this.prefsKey = prefsKey;
        owner = ownerHandle;
        this.title = title;
        // The window caption comes from UiStrings.E(), and the title parameter appears only in the
        // header band and in the BetaBusy.Start call after a successful close.
        Title = UiStrings.E(); WindowBranding.ApplyIcon(this);
        // Only the height follows the content, so long subtitles and hints wrap within the
        // 480-pixel width.
        Width = 480; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = ownerHandle != IntPtr.Zero
            ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        ShowInTaskbar = false;
        FontFamily = new FontFamily(UiStrings.Co()); FontSize = 12.5;
        Background = Brushes.White; UseLayoutRounding = true;
        // The Win32 handle is set as owner through WindowInteropHelper, which lets CenterOwner
        // work for a non-WPF parent window.
        if (ownerHandle != IntPtr.Zero) new WindowInteropHelper(this).Owner = ownerHandle;

        // Header and footer are docked before the body is added, because with LastChildFill the
        // last child, the body, takes the remaining space.
        var root = new DockPanel { LastChildFill = true };

        // header band
        var header = new Border { Background = Navy, Padding = new Thickness(16, 12, 16, 12) };
        var htext = new StackPanel();
        htext.Children.Add(new TextBlock
        {
            Text = title, Foreground = Brushes.White, FontSize = 15, FontWeight = FontWeights.SemiBold
        });
        // The alpha of 217 out of 255 renders the subtitle at about 85% opaque white on the header
        // background.
        htext.Children.Add(new TextBlock
        {
            Text = subtitle, Foreground = new SolidColorBrush(Color.FromArgb(217, 255, 255, 255)),
            FontSize = 12, TextWrapping = TextWrapping.Wrap
        });
        header.Child = WindowBranding.WrapWithIcon(htext);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        // footer: license pill (left), Cancel + action (right)
        var foot = new Border
        {
            Background = FooterBg, BorderBrush = Line, BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(16, 10, 16, 10)
        };
        var fgrid = new Grid();
        fgrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fgrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var pill = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        pill.Children.Add(new System.Windows.Shapes.Ellipse
            { Width = 7, Height = 7, Fill = CreateBrush(UiStrings.Dp()), Margin = new Thickness(0, 0, 6, 0) });
        pill.Children.Add(new TextBlock
            { Text = UiStrings.DQ(), Foreground = Muted, FontSize = 11 });
        fgrid.Children.Add(pill);
        footer = new StackPanel { Orientation = Orientation.Horizontal };
        // IsCancel makes Escape or this button close the window with a false DialogResult;
        // IsDefault makes Enter run Accept.
        var cancel = CreateButton(UiStrings.dP(), false);
        cancel.IsCancel = true;
        var ok = CreateButton(actionText, true);
        ok.IsDefault = true; ok.Click += (_, _) => Accept();
        footer.Children.Add(cancel);
        footer.Children.Add(ok);
        Grid.SetColumn(footer, 1);
        fgrid.Children.Add(footer);
        foot.Child = fgrid;
        DockPanel.SetDock(foot, Dock.Bottom);
        root.Children.Add(foot);

        // body
        fields = new StackPanel { Margin = new Thickness(16, 12, 16, 14) };
        root.Children.Add(fields);
        Content = root;
    }

    /// <summary>Section header, uppercase with a rule below.</summary>
    public void AddSection(string name)
    {
        // The top margin is 0 for the first element in the target panel and 12 otherwise, so a
        // leading section has no gap above it.
        var target = sink ?? fields;
        var tb = new TextBlock
        {
            Text = name.ToUpperInvariant(), FontSize = 10.5, FontWeight = FontWeights.SemiBold,
            Foreground = Muted, Margin = new Thickness(0, target.Children.Count == 0 ? 0 : 12, 0, 6)
        };
        var border = new Border
        {
            Child = tb, BorderBrush = Line, BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 0, 0, 3)
        };
        // The margin moves from the text to the border, so the spacing falls outside the rule and
        // the 3-pixel padding keeps the rule just under the text.
        border.Margin = tb.Margin;
        tb.Margin = new Thickness(0);
        target.Children.Add(border);
    }

    /// <summary>Lay fields side by side; each takes equal width.</summary>
    public void AddRow(params Field[] fields)
    {
        // The params array shadows the fields member, which is why the body is reached as
        // this.fields below.
        var grid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        for (int i = 0; i < fields.Length; i++)
        {
            // For n fields the grid gets 2n−1 columns, and field i goes in column 2i; for three
            // fields that is columns 0, 2 and 4 with 10-pixel gutters at 1 and 3.
            if (i > 0) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var el = fields[i].Root;
            Grid.SetColumn(el, i * 2);
            grid.Children.Add(el);
            if (fields[i].Validator != null) validators.Add(fields[i].Validator);
        }
        (sink ?? this.fields).Children.Add(grid);
    }

    /// <summary>
    /// Returns the TextBlock so the caller can change the hint text later; the default is an empty
    /// hint.
    /// </summary>
    public TextBlock AddHint(string text = "")
    {
        var tb = new TextBlock
        {
            Text = text, Foreground = Muted, FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4)
        };
        (sink ?? fields).Children.Add(tb);
        return tb;
    }

    /// <summary>
    /// IsChecked is set before the handlers are attached, so loading the stored value does not
    /// write it back; without prefsName nothing is read or stored.
    /// </summary>
    public System.Windows.Controls.CheckBox AddCheck(string text, string prefsName, bool defaultValue)
    {
        var cb = new System.Windows.Controls.CheckBox { Content = text, Margin = new Thickness(0, 6, 0, 2), IsChecked = prefsName is { } ? Prefs.GetBool(prefsKey, prefsName, defaultValue) : defaultValue };
        if (prefsName is { })
        {
            // Each toggle writes one fixed UiStrings value on check and another on uncheck;
            // checkboxes have no validator.
            cb.Checked += (_, _) => Prefs.Set(prefsKey, prefsName, UiStrings.Ei());
            cb.Unchecked += (_, _) => Prefs.Set(prefsKey, prefsName, UiStrings.es());
        }
        (sink ?? fields).Children.Add(cb);
        return cb;
    }

    /// <summary>
    /// The factory methods only construct a field bound to this dialog's prefsKey, and the field is
    /// not shown or validated until it is passed to AddRow.
    /// </summary>
    public ComboField Combo(string label, string prefsName = null) =>
        new(label, prefsKey, prefsName);

    public NumberField Number(string label, string unit, double defaultValue, string prefsName = null) =>
        new(label, unit, prefsKey, prefsName, defaultValue);

    public TextField Text(string label, string defaultValue = "", string prefsName = null) =>
        new(label, prefsKey, prefsName, defaultValue);

    public FileField File(string label, string filter, string prefsName = null) =>
        new(label, filter, prefsKey, prefsName);

    public FilesField Files(string label, string filter, string prefsName = null) =>
        new(label, filter, prefsKey, prefsName);

    public FolderField Folder(string label, string prefsName = null) =>
        new(label, prefsKey, prefsName);

    public ChecklistField Checklist(string label, double height = 140) =>
        new(label, height);

    /// <summary>
    /// Like the other Add methods, this respects the panel set by AddTo, and AddTo(null) routes
    /// content back to the body.
    /// </summary>
    public void AddElement(UIElement element) => (sink ?? fields).Children.Add(element);

    /// <summary>Route subsequent AddRow/AddCheck calls into this panel
    /// instead of the dialog body.</summary>
    public void AddTo(System.Windows.Controls.Panel panel) => sink = panel;

    /// <summary>
    /// The button is inserted at index 0, so it sits left of Cancel, and clicking it closes the
    /// dialog as accepted without running the validators.
    /// </summary>
    public void AddFooterButton(string text)
    {
        var b = CreateButton(text, false);
        b.Click += (_, _) => { Choice = text; DialogResult = true; };
        footer.Children.Insert(0, b);
    }

    /// <summary>Shared style for footer and inline buttons.</summary>
    public static System.Windows.Controls.Button SmallButton(string text, string tip = null)
    {
        // Overrides CreateButton's 84-pixel minimum width and its left margin with a right margin,
        // which suits inline rows of buttons.
        var b = CreateButton(text, false, new Thickness(10, 3, 10, 3));
        b.MinWidth = 0;
        b.Margin = new Thickness(0, 0, 6, 0);
        b.FontSize = 11.5;
        if (tip != null) b.ToolTip = tip;
        return b;
    }

    /// <summary>
    /// Four paths: under TestHooks the body is filled without showing a window; during an AI
    /// command the fields are described and false is returned; a queued parameter set is applied
    /// once and then the real dialog is shown.
    /// </summary>
    public bool ShowModal()
    {
        if (TestHooks.Active)
            return TestHooks.Fill(fields, ValidateAll, d => Choice = d);
        if (AiCommands.isExecuting)
        {
            AiCommands.lastOutput = TestHooks.Describe(fields);
            return false;
        }
        if (AiCommands.ParamQueue is { } supply)
        {
            // ParamQueue is cleared before it is applied, so a later dialog cannot consume the
            // same parameters again.
            AiCommands.ParamQueue = null;
            AiCommands.extraOutput = TestHooks.Apply(fields, supply);
        }
        BetaBusy.Stop();
        bool ok = ShowDialog() == true;
        // BetaBusy restarts only after the main action button was used, because a footer button
        // always sets Choice.
        if (ok && Choice == null) BetaBusy.Start(owner, title);
        return ok;
    }

    /// <summary>
    /// Using &amp;= instead of &amp;&amp; runs every validator even after one fails, so every
    /// invalid field shows its error text at once.
    /// </summary>
    private bool ValidateAll()
    {
        bool all = true;
        foreach (var v in validators) all &= v();
        return all;
    }

    private void Accept()
    {
        if (ValidateAll()) DialogResult = true;
    }

    /// <summary>
    /// Freezing makes the brush immutable, which lets the shared static instances be used from any
    /// thread.
    /// </summary>
    internal static Brush CreateBrush(string h)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(h));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// The template's Border is named with UiStrings.Dk(), and the hover Setter targets that same
    /// name so it can change the Border's background.
    /// </summary>
    internal static System.Windows.Controls.Button CreateButton(string text, bool primary,
        Thickness? padding = null)
    {
        var tpl = new ControlTemplate(typeof(System.Windows.Controls.Button));
        var border = new FrameworkElementFactory(typeof(Border), UiStrings.Dk());
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        border.SetValue(Border.BackgroundProperty, primary ? Action : Brushes.White);
        border.SetValue(Border.BorderBrushProperty, primary ? Action : FieldLine);
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetValue(Border.PaddingProperty, padding ?? new Thickness(18, 5, 18, 5));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        border.AppendChild(content);
        tpl.VisualTree = border;

        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        // A non-primary button gets a new hover brush on every call, while primary buttons share
        // ActionHover.
        hover.Setters.Add(new Setter(Border.BackgroundProperty,
            primary ? ActionHover : CreateBrush(UiStrings.dp()), UiStrings.Dk()));
        tpl.Triggers.Add(hover);

        var b = new System.Windows.Controls.Button
        {
            Content = text,
            Template = tpl,
            Foreground = primary ? Brushes.White : Brushes.Black,
            FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal,
            Margin = new Thickness(8, 0, 0, 0),
            MinWidth = 84,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        return b;
    }
}

/// <summary>Label + input with inline error text.</summary>
public abstract class Field
{
    /// <summary>
    /// Root is a vertical panel holding the label, then the input and the error text once Finish
    /// has run.
    /// </summary>
    public FrameworkElement Root { get; protected set; }
    public Func<bool> Validator { get; protected set; }
    protected readonly TextBlock ErrorText;
    protected readonly string PrefsKey, PrefsName;

    /// <summary>
    /// ErrorText is created here but not added to the panel, which keeps it below the input that
    /// the subclass supplies later.
    /// </summary>
    protected Field(string label, string prefsKey, string prefsName, string unit = null)
    {
        PrefsKey = prefsKey; PrefsName = prefsName;
        var panel = new StackPanel();
        var lab = new TextBlock { Margin = new Thickness(0, 0, 0, 3) };
        lab.Inlines.Add(new System.Windows.Documents.Run(label));
        if (!string.IsNullOrEmpty(unit))
            lab.Inlines.Add(new System.Windows.Documents.Run(UiStrings.dU() + unit + UiStrings.du())
                { Foreground = BetaDialog.Muted });
        panel.Children.Add(lab);
        ErrorText = new TextBlock
        {
            Foreground = BetaDialog.Error, FontSize = 11,
            Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0)
        };
        Root = panel;
    }

    /// <summary>
    /// Each subclass must call this once after building its input, or Root contains only the label.
    /// </summary>
    protected void Finish(FrameworkElement input)
    {
        var panel = (StackPanel)Root;
        panel.Children.Add(input);
        panel.Children.Add(ErrorText);
    }

    /// <summary>
    /// Validators return these results directly, so a single call both updates the inline error
    /// text and returns the outcome.
    /// </summary>
    protected bool Fail(string msg) { ErrorText.Text = msg; ErrorText.Visibility = Visibility.Visible; return false; }
    protected bool Pass() { ErrorText.Visibility = Visibility.Collapsed; return true; }
}

public class ComboField : Field
{
    public System.Windows.Controls.ComboBox Box { get; }

    public ComboField(string label, string prefsKey, string prefsName) : base(label, prefsKey, prefsName)
    {
        // IsEditable is false, so the box can only select among the given items.
        var box = new System.Windows.Controls.ComboBox { Padding = new Thickness(6, 4, 6, 4), IsEditable = false };
        Box = box;
        // Every selection change is persisted, including the fallback to the first item in
        // SetItems; a null selection is never stored.
        box.SelectionChanged += (_, _) =>
        {
            if (PrefsName != null && box.SelectedItem != null)
                Prefs.Set(PrefsKey, PrefsName, box.SelectedItem.ToString());
        };
        // A disabled box always passes, and an enabled one fails until some item is selected.
        Validator = () => !Box.IsEnabled || Box.SelectedItem != null ? Pass() : Fail(UiStrings.Qf());
        Finish(Box);
    }

    /// <summary>
    /// Items are matched by ToString text, first against the remembered preference and then against
    /// defaultText; for items A, B, C with B remembered, B is selected, and with no match A is
    /// selected.
    /// </summary>
    public void SetItems(IEnumerable<object> items, string defaultText = null)
    {
        Box.Items.Clear();
        foreach (var i in items) Box.Items.Add(i);
        string remembered = PrefsName is { } ? Prefs.Get(PrefsKey, PrefsName, null) : null;
        Box.SelectedItem = null;
        foreach (var pick in new[] { remembered, defaultText })
        {
            if (pick == null) continue;
            foreach (var i in Box.Items)
                if (i.ToString() == pick)
                { Box.SelectedItem = i; break; }
            if (Box.SelectedItem != null) break;
        }
        if (Box.SelectedItem == null && Box.Items.Count > 0) Box.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns null when nothing is selected or the item is not a T.
    /// </summary>
    public T Selected<T>() where T : class => Box.SelectedItem as T;
    public string SelectedText => Box.SelectedItem?.ToString();
}

/// <summary>
/// Unlike TextField, the value is written to Prefs only during validation, so an abandoned dialog
/// leaves the stored value unchanged.
/// </summary>
public class NumberField : Field
{
    public TextBox Box { get; }
    private bool allowEmpty;

    public NumberField(string label, string unit, string prefsKey, string prefsName, double defaultValue)
        : base(label, prefsKey, prefsName, unit)
    {
        // The default is formatted in the invariant culture, so 2.5 becomes "2.5" whatever the
        // system locale.
        string saved = prefsName is { } ? Prefs.Get(prefsKey, prefsName, null) : null;
        var box = new TextBox
        {
            Text = saved ?? defaultValue.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Padding = new Thickness(6, 4, 6, 4), FontFamily = new FontFamily(UiStrings.CI()),
            BorderBrush = BetaDialog.FieldLine
        };
        Box = box;
        Validator = () =>
        {
            // When emptiness is allowed, a blank box passes and stores the UiStrings.Cb() value
            // instead of a number.
            if (allowEmpty && IsEmpty)
            {
                if (PrefsName != null) Prefs.Set(PrefsKey, PrefsName, UiStrings.Cb());
                return Pass();
            }
            if (!TryGet(out double v)) return Fail(UiStrings.QG());
            if (PrefsName != null) Prefs.Set(PrefsKey, PrefsName,
                v.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return Pass();
        };
        Finish(Box);
    }

    /// <summary>
    /// Commas become dots before parsing, so "2,5" reads as 2.5; Float accepts a sign, a decimal
    /// point, an exponent and surrounding whitespace, but not thousands separators.
    /// </summary>
    public bool TryGet(out double value) =>
        double.TryParse((Box.Text ?? UiStrings.Cb()).Trim().Replace(',', '.'),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
    /// <summary>
    /// Returns 0 when the text does not parse, so callers that need to tell that apart should use
    /// TryGet or rely on the validator.
    /// </summary>
    public double Value { get { TryGet(out var v); return v; } }
    public bool AllowEmpty { get => allowEmpty; set => allowEmpty = value; }
    public bool IsEmpty => string.IsNullOrWhiteSpace(Box.Text);
}

public class TextField : Field
{
    public TextBox Box { get; }

    public TextField(string label, string prefsKey, string prefsName, string defaultValue)
        : base(label, prefsKey, prefsName)
    {
        // The text is set before the TextChanged handler is attached, so the initial value neither
        // rewrites Prefs nor raises Changed.
        var box = new TextBox
        {
            Text = prefsName is { } ? Prefs.Get(prefsKey, prefsName, defaultValue ?? UiStrings.Cb()) : defaultValue ?? UiStrings.Cb(),
            Padding = new Thickness(6, 4, 6, 4), BorderBrush = BetaDialog.FieldLine
        };
        Box = box;
        // Every edit is persisted at once and raises Changed, and this field has no validator.
        box.TextChanged += (_, _) => { if (PrefsName != null) Prefs.Set(PrefsKey, PrefsName, Box.Text); Changed?.Invoke(); };
        Finish(Box);
    }

    public event Action Changed;
    public string Value => Box.Text ?? UiStrings.Cb();
}
