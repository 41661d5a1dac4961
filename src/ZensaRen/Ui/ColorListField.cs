/*
 * Shows a fixed-height, scrollable list of labelled rows with counts, each with a color swatch,
 * plus Random and Gradient buttons. SetRows takes the caller's ColorRow list, gives each row a
 * color from its index and rebuilds the visuals. The buttons and the swatch palette write colors
 * straight into those same ColorRow objects, so the caller reads the user's choices from Rows or
 * from its own list. The validator fails until at least one row is loaded, and an italic
 * placeholder covers the empty box.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace ZensaRen.Ui
{
    public class ColorRow
    {
        public string Text;
        /// <summary>
        /// Shown right-aligned next to the text.
        /// </summary>
        public int Count;
        public Color Color;
        /// <summary>
        /// Not read here; it travels with the row for the caller's use.
        /// </summary>
        public object Tag;
    }

    // A list of text + count rows, each with a clickable color swatch.
    // Random / Gradient recolor every row; clicking a swatch opens a palette.
    public class ColorListField : Field
    {
        private readonly StackPanel stack = new StackPanel();
        private readonly TextBlock empty;
        private List<ColorRow> rows = new List<ColorRow>();
        /// <summary>
        /// Incremented before each Random click, so the first click seeds Random with 1*7919+13 =
        /// 7932 and repeated clicks give new but reproducible sets.
        /// </summary>
        private int seed;
        /// <summary>
        /// Hex color strings from localization, parsed by ColorConverter when the palette opens.
        /// Thirty entries in six columns form five rows.
        /// </summary>
        private static readonly string[] Palette = {
            Localization.UiStrings.PaletteColor1(), Localization.UiStrings.PaletteColor2(), Localization.UiStrings.PaletteColor3(),
            Localization.UiStrings.PaletteColor4(), Localization.UiStrings.PaletteColor5(), Localization.UiStrings.PaletteColor6(),
            Localization.UiStrings.PaletteColor7(), Localization.UiStrings.PaletteColor8(), Localization.UiStrings.PaletteColor9(),
            Localization.UiStrings.PaletteColor10(), Localization.UiStrings.PaletteColor11(), Localization.UiStrings.PaletteColor12(),
            Localization.UiStrings.PaletteColor13(), Localization.UiStrings.PaletteColor14(), Localization.UiStrings.PaletteColor15(),
            Localization.UiStrings.PaletteColor16(), Localization.UiStrings.PaletteColor17(), Localization.UiStrings.PaletteColor18(),
            Localization.UiStrings.PaletteColor19(), Localization.UiStrings.PaletteColor20(), Localization.UiStrings.PaletteColor21(),
            Localization.UiStrings.PaletteColor22(), Localization.UiStrings.PaletteColor23(), Localization.UiStrings.PaletteColor24(),
            Localization.UiStrings.PaletteColor25(), Localization.UiStrings.PaletteColor26(), Localization.UiStrings.PaletteColor27(),
            Localization.UiStrings.PaletteColor28(), Localization.UiStrings.PaletteColor29(), Localization.UiStrings.PaletteColor30()
        };

        public List<ColorRow> Rows => rows;

        public ColorListField(string label, double height) : base(label, null, null)
        {
            StackPanel root = new StackPanel();
            Grid boxGrid = new Grid();
            // Sits in the same grid cell as the scroll viewer and overlays it while there are no
            // rows.
            empty = new TextBlock { Text = Localization.UiStrings.RequiresInput(), Foreground = BetaDialog.Muted, FontStyle = System.Windows.FontStyles.Italic, Margin = new Thickness(2) };
            boxGrid.Children.Add(new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = stack,
                Padding = new Thickness(6, 4, 6, 4)
            });
            boxGrid.Children.Add(empty);
            root.Children.Add(new Border
            {
                BorderBrush = BetaDialog.FieldLine, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3), Height = height,
                Child = boxGrid
            });
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            Button random = BetaDialog.SmallButton(Localization.UiStrings.Random1(), Localization.UiStrings.RandomColors());
            random.Click += (s, e) => { seed++; ApplyColors(false); };
            Button gradient = BetaDialog.SmallButton(Localization.UiStrings.Gradient(), Localization.UiStrings.GradientColors());
            gradient.Click += (s, e) => ApplyColors(true);
            buttons.Children.Add(random);
            buttons.Children.Add(gradient);
            root.Children.Add(buttons);

            Validator = () => rows.Count > 0 ? Pass() : Fail(Localization.UiStrings.LoadCadFirst());
            Finish(root);
        }

        public void SetRows(List<ColorRow> rows)
        {
            // Keeps the caller's list reference rather than a copy, and overwrites any colors it
            // already had. A null list becomes empty.
            this.rows = rows ?? new List<ColorRow>();
            for (int i = 0; i < this.rows.Count; i++)
            {
                this.rows[i].Color = GenerateColor(i);
            }
            Rebuild();
        }

        private void ApplyColors(bool gradient)
        {
            if (rows.Count == 0) { return; }
            // Gradient needs two end points, so a single row falls through to the random branch.
            if (gradient && rows.Count > 1)
            {
                // Interpolates between the current first and last colors, so repeated Gradient
                // clicks give the same result. For example, with R of 200 and 0 over three rows, t
                // = 0, 0.5, 1 gives R = 200, 100, 0.
                Color a = rows[0].Color, b = rows[rows.Count - 1].Color;
                for (int i = 0; i < rows.Count; i++)
                {
                    double t = (double)i / (rows.Count - 1);
                    rows[i].Color = System.Windows.Media.Color.FromRgb(
                        (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));
                }
            }
            else
            {
                Random r = new Random(seed * 7919 + 13);
                for (int i = 0; i < rows.Count; i++)
                {
                    // Saturation falls in [0.55, 0.9) and value in [0.65, 0.95), which keeps
                    // random colors away from grey and black.
                    rows[i].Color = FromHsv(r.NextDouble() * 360, 0.55 + r.NextDouble() * 0.35, 0.65 + r.NextDouble() * 0.3);
                }
            }
            Rebuild();
        }

        private void Rebuild()
        {
            // Every visual row is recreated from rows. Palette picks only repaint their own swatch
            // and do not come through here.
            stack.Children.Clear();
            empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Reports the field as passing as soon as rows exist, without waiting for the
            // validator to run.
            if (rows.Count > 0) { Pass(); }
            foreach (ColorRow row in rows)
            {
                DockPanel line = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                Border swatch = new Border
                {
                    Width = 26, Height = 16, CornerRadius = new CornerRadius(2), BorderBrush = BetaDialog.FieldLine, BorderThickness = new Thickness(1),
                    Background = new SolidColorBrush(row.Color), Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 8, 0),
                    ToolTip = Localization.UiStrings.ClickToChange()
                };
                // Each iteration's swatch and row are captured, so a click edits only its own row.
                swatch.MouseLeftButtonUp += (s, e) => OpenPalette(swatch, row);
                DockPanel.SetDock(swatch, Dock.Left);
                line.Children.Add(swatch);
                TextBlock count = new TextBlock
                {
                    Text = row.Count.ToString(), Foreground = BetaDialog.Muted, FontSize = 11.5,
                    Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
                };
                // The swatch docks left and the count docks right before the text is added. The
                // text, as the last child, fills the gap and trims with an ellipsis.
                DockPanel.SetDock(count, Dock.Right);
                line.Children.Add(count);
                line.Children.Add(new TextBlock
                {
                    Text = row.Text, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = row.Text
                });
                stack.Children.Add(line);
            }
        }

        /// <summary>
        /// A new popup is built on each click. StaysOpen=false closes it on an outside click, and
        /// choosing a color sets row.Color and the swatch's brush directly.
        /// </summary>
        private void OpenPalette(Border swatch, ColorRow row)
        {
            UniformGrid grid = new UniformGrid { Columns = 6, Margin = new Thickness(6) };
            Popup popup = new Popup { PlacementTarget = swatch, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true };
            foreach (string hex in Palette)
            {
                System.Windows.Media.Color color = (System.Windows.Media.Color)ColorConverter.ConvertFromString(hex);
                Border b = new Border
                {
                    Width = 22, Height = 18, Margin = new Thickness(2), CornerRadius = new CornerRadius(2),
                    Background = new SolidColorBrush(color), Cursor = Cursors.Hand,
                    BorderBrush = color == row.Color ? Brushes.Black : BetaDialog.FieldLine,
                    BorderThickness = new Thickness(color == row.Color ? 2 : 1)
                };
                b.MouseLeftButtonUp += (s, e) =>
                {
                    row.Color = color;
                    swatch.Background = new SolidColorBrush(color);
                    popup.IsOpen = false;
                };
                grid.Children.Add(b);
            }
            popup.Child = new Border { Background = Brushes.White, BorderBrush = BetaDialog.FieldLine, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Child = grid, Effect = new DropShadowEffect { BlurRadius = 8, ShadowDepth = 1, Opacity = 0.25 } };
            popup.IsOpen = true;
        }

        private static System.Windows.Media.Color GenerateColor(int i)
        {
            // Hue steps by 137.508 degrees modulo 360: i=0,1,2,3 give 0, 137.508, 275.016 and
            // 52.524. Saturation alternates 0.7/0.55 for even/odd indexes, and value is 0.85 on
            // every third index, else 0.75.
            double h = i * 137.508 % 360, s = i % 2 == 0 ? 0.7 : 0.55, v = i % 3 == 0 ? 0.85 : 0.75;
            return FromHsv(h, s, v);
        }

        /// <summary>
        /// Converts HSV to RGB with h in [0,360) and s, v in [0,1], using six 60-degree sectors.
        /// For example, h=0, s=0.7, v=0.85 gives c=0.595, x=0 and m=0.255, so RGB is (216, 65, 65).
        /// </summary>
        private static System.Windows.Media.Color FromHsv(double h, double s, double v)
        {
            double c = v * s, x = c * (1 - Math.Abs((h / 60) % 2 - 1)), m = v - c;
            double r = 0, g = 0, b = 0;
            if (h < 60) { r = c; g = x; }
            else if (h < 120) { r = x; g = c; }
            else if (h < 180) { g = c; b = x; }
            else if (h < 240) { g = x; b = c; }
            else if (h < 300) { r = x; b = c; }
            else { r = c; b = x; }
            // Casting to byte truncates rather than rounds, so 216.75 becomes 216.
            return System.Windows.Media.Color.FromRgb((byte)((r + m) * 255), (byte)((g + m) * 255), (byte)((b + m) * 255));
        }
    }
}
