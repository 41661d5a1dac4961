#nullable disable
using ZensaRen.Ui;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace Licensing
{
  internal class SelectionPanel
  {
    private static readonly Regex linePattern = new Regex(Localization.Strings.KP());
    private readonly string prefSection;
    private readonly List<string> categories;
    private readonly StackPanel rowsPanel;
    private readonly TextBox searchBox;
    private readonly TextBlock statusText;
    private readonly CheckBox enabledBox;
    private readonly List<SelectionPanel.SelectionRow> rows;
    private readonly StackPanel contentPanel;

    public CheckBox EnabledCheckBox => enabledBox;

    public List<SelectionPanel.SelectionRow> Rows => rows;

    public StackPanel ContentPanel => contentPanel;

    public SelectionPanel(string str, IEnumerable<string> candidates)
    {
      rowsPanel = new StackPanel();
      searchBox = new TextBox()
      {
        Padding = new Thickness(6.0, 3.0, 6.0, 3.0),
        BorderBrush = BetaDialog.FieldLine
      };
      statusText = new TextBlock()
      {
        Foreground = BetaDialog.Muted,
        FontSize = 11.5,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0.0, 6.0, 0.0, 0.0)
      };
      rows = new List<SelectionPanel.SelectionRow>();
      // Starts collapsed, and this class never makes it visible.
      contentPanel = new StackPanel()
      {
        Visibility = Visibility.Collapsed
      };
      prefSection = str;
      categories = Enumerable.ToList<string>(candidates);
      this.ContentPanel.Children.Add((UIElement) new TextBlock()
      {
        Text = Localization.Strings.Kj(),
        Margin = new Thickness(0.0, 6.0, 0.0, 3.0)
      });
      this.ContentPanel.Children.Add((UIElement) searchBox);
      // Column header. Trailing gap (18, width of scrollbar) keeps the
      // header aligned with table rows.
      Grid grid = SelectionPanel.CreateGrid();
      grid.Margin = new Thickness(0.0, 8.0, 18.0, 3.0);
      string[] strArray = new string[4]
      {
        Localization.Strings.KK(),
        Localization.Strings.Kk(),
        Localization.Strings.KL(),
        Localization.Strings.Kl()
      };
      for (int index = 0; index < strArray.Length; ++index)
      {
        TextBlock element = new TextBlock()
        {
          Text = strArray[index],
          Foreground = BetaDialog.Muted,
          FontSize = 11.0,
          TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Even columns hold content and odd columns are the 6-pixel gaps from CreateGrid, so
        // header i goes in column 2*i.
        Grid.SetColumn((UIElement) element, index * 2);
        grid.Children.Add((UIElement) element);
      }
      this.ContentPanel.Children.Add((UIElement) grid);
      this.ContentPanel.Children.Add((UIElement) new ScrollViewer()
      {
        Content = (object) rowsPanel,
        MaxHeight = 190.0,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
      });
      this.ContentPanel.Children.Add((UIElement) statusText);
      CheckBox checkBox = new CheckBox()
      {
        Content = (object) Localization.Strings.KM(),
        Margin = new Thickness(0.0, 6.0, 0.0, 2.0),
        IsChecked = new bool?(Prefs.GetBool(str, Localization.Strings.Km(), false))
      };
      enabledBox = checkBox;
      // The overall switch is saved as soon as it toggles. Row choices are only written by
      // SavePrefs.
      this.EnabledCheckBox.Checked += new RoutedEventHandler((object s, RoutedEventArgs e) => Prefs.Set(str, Localization.Strings.Km(), Localization.Strings.Ei()));
      this.EnabledCheckBox.Unchecked += new RoutedEventHandler((object s, RoutedEventArgs e) => Prefs.Set(str, Localization.Strings.Km(), Localization.Strings.es()));
      this.ContentPanel.Children.Add((UIElement) this.EnabledCheckBox);
      searchBox.TextChanged += new TextChangedEventHandler((object s, TextChangedEventArgs e) => this.ApplyFilter());
    }

    // Rebuilds the rows from scratch.
    public void Refresh(IEnumerable<string> allNames, Func<string, int> score)
    {
      // The list and the panel are cleared together so Rows stays in step with rowsPanel's
      // children.
      this.Rows.Clear();
      rowsPanel.Children.Clear();
      // Only names that score above zero get a row. Lines that parse sort before those that don't,
      // and each group is ordered by name, ignoring case.
      foreach (string key in Enumerable.ThenBy<string, string>(Enumerable.OrderBy<string, int>(Enumerable.Where<string>(allNames, (Func<string, bool>) (q => score(q) > 0)), (Func<string, int>) (q => TryParseLine(q, out string _, out int _, out int _) ? 0 : 1)), (Func<string, string>) (q => q), (IComparer<string>) StringComparer.OrdinalIgnoreCase))
      {
        SelectionPanel.SelectionRow row = this.CreateRow(key);
        this.Rows.Add(row);
        rowsPanel.Children.Add((UIElement) row.rowGrid);
      }
      int num = Enumerable.Count<SelectionPanel.SelectionRow>((IEnumerable<SelectionPanel.SelectionRow>) this.Rows, (Func<SelectionPanel.SelectionRow, bool>) (r => r.IsParsed));
      // Shows the total row count and how many of those rows parsed.
      statusText.Text = this.Rows.Count == 0 ? Localization.Strings.KO() : this.Rows.Count.ToString() + Localization.Strings.KN() + num.ToString() + Localization.Strings.Kn();
      // Applies the current search text to the newly built rows.
      this.ApplyFilter();
    }

    // Persist every row (even unticked ones).
    public void SavePrefs()
    {
      foreach (SelectionPanel.SelectionRow a in this.Rows)
      {
        string str1 = prefSection;
        string str2 = SelectionPanel.PrefKey(a.Key);
        string separator = Localization.Strings.fz();
        string[] @string = new string[4]
        {
          a.enabledBox.IsChecked.GetValueOrDefault() ? Localization.Strings.Ei() : Localization.Strings.es(),
          a.GetLabel(),
          a.fromBox.Text.Trim(),
          a.toBox.Text.Trim()
        };
        // Field order is tick, label, from, to. CreateRow reads the fields back in this same
        // order.
        Prefs.Set(str1, str2, string.Join(separator, @string));
      }
    }

    public static bool TryParseLine(string str, out string a, out int b, out int c)
    {
      a = (string) null;
      b = 0;
      c = 0;
      Match match = linePattern.Match(str ?? Localization.Strings.Cb());
      if (!match.Success)
        return false;
      // int.Parse throws if the second group's digits exceed the int range.
      b = int.Parse(match.Groups[2].Value, (IFormatProvider) System.Globalization.CultureInfo.InvariantCulture);
      // The number is re-formatted from b, so leading zeros are dropped: "007" becomes "7".
      a = match.Groups[1].Value + Localization.Strings.EV() + b.ToString((IFormatProvider) System.Globalization.CultureInfo.InvariantCulture);
      // The third group is negated and scaled by 1000, then rounded with Math.Round's default
      // midpoint-to-even rule. For example, "1.25" gives -1250 and "-0.5" gives 500.
      c = (int) Math.Round(-double.Parse(match.Groups[3].Value, (IFormatProvider) System.Globalization.CultureInfo.InvariantCulture) * 1000.0);
      return true;
    }

    private SelectionPanel.SelectionRow CreateRow(string str)
    {
      bool flag;
      string selectedItem1;
      int a;
      int b;
      flag = SelectionPanel.TryParseLine(str, out selectedItem1, out a, out b);
      // The tick defaults to whether the line parsed. A stored preference overrides it.
      bool isChecked = flag;
      // When the line does not parse, b stays 0, so the "to" box starts at "0".
      string str1 = flag ? a.ToString((IFormatProvider) System.Globalization.CultureInfo.InvariantCulture) : Localization.Strings.es();
      string str4 = b.ToString((IFormatProvider) System.Globalization.CultureInfo.InvariantCulture);
      // Saved choices replace the parsed defaults only when the stored value splits into exactly
      // four fields. Any other stored value is ignored and the parsed values stand.
      string[] strArray = Prefs.Get(this.prefSection, SelectionPanel.PrefKey(str), (string) null)?.Split(Localization.Strings.fz(), StringSplitOptions.None);
      if (strArray != null && strArray.Length == 4)
      {
        isChecked = strArray[0] == Localization.Strings.Ei();
        selectedItem1 = strArray[1];
        str1 = strArray[2];
        str4 = strArray[3];
      }
      Grid grid1 = SelectionPanel.CreateGrid();
      grid1.Margin = new Thickness(0.0, 0.0, 0.0, 3.0);
      SelectionPanel.SelectionRow row = new SelectionPanel.SelectionRow();
      row.Key = str;
      row.IsParsed = flag;
      row.rowGrid = grid1;
      row.enabledBox = new CheckBox()
      {
        Content = (object) str,
        IsChecked = new bool?(isChecked),
        VerticalAlignment = VerticalAlignment.Center,
        ToolTip = (object) str
      };
      ComboBox labelCombo = new ComboBox()
      {
        IsEditable = true
      };
      labelCombo.Padding = new Thickness(4.0, 2.0, 4.0, 2.0);
      row.labelCombo = labelCombo;
      foreach (string category in this.categories)
        row.labelCombo.Items.Add((object) category);
      row.labelCombo.Text = selectedItem1 ?? Localization.Strings.Cb();
      TextBox textBox1 = new TextBox()
      {
        Text = str1
      };
      textBox1.Padding = new Thickness(4.0, 2.0, 4.0, 2.0);
      textBox1.BorderBrush = BetaDialog.FieldLine;
      row.fromBox = textBox1;
      TextBox textBox2 = new TextBox()
      {
        Text = str4
      };
      textBox2.Padding = new Thickness(4.0, 2.0, 4.0, 2.0);
      textBox2.BorderBrush = BetaDialog.FieldLine;
      row.toBox = textBox2;
      Grid.SetColumn((UIElement) row.labelCombo, 2);
      Grid.SetColumn((UIElement) row.fromBox, 4);
      Grid.SetColumn((UIElement) row.toBox, 6);
      grid1.Children.Add((UIElement) row.enabledBox);
      grid1.Children.Add((UIElement) row.labelCombo);
      grid1.Children.Add((UIElement) row.fromBox);
      grid1.Children.Add((UIElement) row.toBox);
      Action action = (Action) (() =>
      {
        ComboBox comboBox = row.labelCombo;
        TextBox textBox4 = row.fromBox;
        bool flag2 = row.enabledBox.IsChecked.GetValueOrDefault();
        row.toBox.IsEnabled = flag2;
        textBox4.IsEnabled = flag2;
        comboBox.IsEnabled = flag2;
      });
      row.enabledBox.Checked += new RoutedEventHandler((object s, RoutedEventArgs e) => action());
      row.enabledBox.Unchecked += new RoutedEventHandler((object s, RoutedEventArgs e) => action());
      // Sets the initial enabled state. The Checked and Unchecked handlers only fire on later
      // changes, because IsChecked was set before they were attached.
      action();
      return row;
    }

    private static Grid CreateGrid()
    {
      Grid grid = new Grid();
      // Seven columns: name (1.7*), gap, label (1*), gap, from (84), gap, to (70). The header and
      // every row share this layout so their columns line up.
      GridLength[] gridLengthArray = new[] { new GridLength(1.7, GridUnitType.Star), new GridLength(6.0), new GridLength(1.0, GridUnitType.Star), new GridLength(6.0), new GridLength(84.0), new GridLength(6.0), new GridLength(70.0) };
      for (int index = 0; index < gridLengthArray.Length; ++index)
        grid.ColumnDefinitions.Add(new ColumnDefinition()
        {
          Width = gridLengthArray[index]
        });
      return grid;
    }

    // Rows matching the search box stay visible, the rest fold away.
    private void ApplyFilter()
    {
      string lower = (searchBox.Text ?? Localization.Strings.Cb()).Trim();
      // Case-insensitive substring match on the row key. An empty or blank search shows every row.
      foreach (SelectionPanel.SelectionRow a in this.Rows)
        a.rowGrid.Visibility = lower.Length == 0 || a.Key.IndexOf(lower, StringComparison.OrdinalIgnoreCase) >= 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static string PrefKey(string str)
    {
      // Keys that differ only by '=' versus '_' map to the same preference entry.
      return Localization.Strings.Ko() + str.Replace('=', '_');
    }

    // double.TryParse, returning 0 on failure (culture-invariant period).
    private static double ParseNumber(string str)
    {
      double result;
      // Commas become periods, so "1,5" reads as 1.5. However, "1,000.5" becomes "1.000.5", which
      // fails and yields 0.
      return !double.TryParse((str ?? Localization.Strings.Cb()).Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, (IFormatProvider) System.Globalization.CultureInfo.InvariantCulture, out result) ? 0.0 : result;
    }

    /// <summary>
    /// One row's controls. fromBox and toBox hold text; their numeric values are read through
    /// ParseNumber.
    /// </summary>
    public class SelectionRow
    {
      public string Key;
      public bool IsParsed;
      public CheckBox enabledBox;
      public ComboBox labelCombo;
      public TextBox fromBox;
      public TextBox toBox;
      public FrameworkElement rowGrid;

      public string GetLabel() => (this.labelCombo.Text ?? Localization.Strings.Cb()).Trim();

      public double GetFromValue() => SelectionPanel.ParseNumber(this.fromBox.Text);

      public double GetToValue() => SelectionPanel.ParseNumber(this.toBox.Text);
    }
  }
}
