/*
 * Drives on-screen walkthrough cues for a WPF app. It moves the real OS pointer along an eased
 * path with user32 calls, then layers short-lived borderless topmost windows over the screen for
 * highlight rings, click pulses, captions, callout bubbles, file lists and full-screen title
 * cards. Every overlay except the title card goes through ShowOverlay, which takes a rectangle in
 * device pixels (as PointToScreen returns) and divides by DpiScale, so callers must pass
 * screen-pixel geometry. Transient overlays close through CloseAfter's DispatcherTimer, and the
 * waits between steps go through TestHooks.Pause. ClickTargetByName finds its panel, rows and
 * targets by reflection, using names returned by Localization.Strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using ZensaRen.Infrastructure;
using Path = System.IO.Path;

namespace Licensing
{
    // Visual cues for recorded walkthroughs: moves the real mouse pointer onto controls,
    // highlights them, shows click pulses, captions, callouts and full-screen title cards.
    internal static class CursorGuide
    {
        /// <summary>
        /// SetCursorPos moves the real system pointer and GetCursorPos reads where GlideCursor
        /// starts; both work in screen pixel coordinates.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")] private static extern bool GetCursorPos(out NativePoint p);

        /// <summary>
        /// Shared accent for rings, pulses, callout borders, tails and connectors; its R, G and B
        /// values also form the semi-transparent fills in Highlight and PulseClick.
        /// </summary>
        private static readonly System.Windows.Media.Color Accent = System.Windows.Media.Color.FromRgb(0xFF, 0x8F, 0x00);

        /// <summary>
        /// Finds a named option on the settings panel, selects its row first if needed, then
        /// glides the pointer to it, highlights it and shows a click pulse; some options also
        /// get a short caption below.
        /// </summary>
        public static void ClickTargetByName(string name)
        {
            // Any exception inside ends this step with a log entry through TestHooks.Log instead
            // of propagating to the caller.
            try
            {
                // When the name ends with the FZ() suffix, the last seven characters are removed;
                // otherwise the name is used unchanged.
                string target = name.EndsWith(Localization.Strings.FZ()) ? name.Substring(0, name.Length - 7) : name;
                string caption = null;
                // The three names aN(), aP() and aR() are not targets of their own. Each is kept
                // as the caption, and the pointer goes to the ak() option instead.
                if (target == Localization.Strings.aN() || target == Localization.Strings.aP() || target == Localization.Strings.aR())
                {
                    caption = target;
                    target = Localization.Strings.ak();
                }
                // FindSettingsPanel yields null if the assembly, type or static property is not
                // found; that case is logged and the step ends.
                FrameworkElement panel = FindSettingsPanel();
                if (panel == null) { TestHooks.Log(Localization.Strings.Fz(), Localization.Strings.fA()); return; }
                // Reads the panel's fa() collection property by reflection and copies it into a
                // list; if the property is missing, the null dereference lands in the outer catch.
                List<object> items = ((System.Collections.IEnumerable)panel.GetType().GetProperty(Localization.Strings.fa()).GetValue(panel)).Cast<object>().ToList();
                // The row is the first item whose KD() or Ij() string property equals E().
                // ReadString returns null when a property is missing, so item types without them
                // simply don't match.
                object row = items.FirstOrDefault(item =>
                    ReadString(item, Localization.Strings.KD()) == Localization.Strings.E() ||
                    ReadString(item, Localization.Strings.Ij()) == Localization.Strings.E());
                if (row == null) { TestHooks.Log(Localization.Strings.Fz(), Localization.Strings.fB()); return; }
                // The fb() flag counts as already set only when it is boxed true; false, null or a
                // missing property all lead to selecting the row.
                if (row.GetType().GetProperty(Localization.Strings.fb())?.GetValue(row) is not true)
                {
                    // Picks the smallest visual bound to the row within row-like bounds (height
                    // 10–45, width over 20), so the row's own container wins over a larger parent
                    // sharing the same DataContext. For example, a 300×32 element beats a 600×40
                    // wrapper.
                    FrameworkElement rowElement = Descendants(panel).Where(element =>
                            element.DataContext == row && element.ActualHeight > 10 && element.ActualHeight < 45 &&
                            element.ActualWidth > 20).OrderBy(element => element.ActualWidth * element.ActualHeight)
                        .FirstOrDefault();
                    // If no such element exists, the row is still selected, just without the
                    // visible pointer motion and pulse.
                    if (rowElement != null)
                    {
                        GlideCursor(Center(rowElement), 650);
                        PulseClick(Center(rowElement));
                    }
                    // Setting the flag directly is tried first; if that throws, for example
                    // because it is read-only or missing, the row is assigned to the panel's fC()
                    // property instead.
                    try { row.GetType().GetProperty(Localization.Strings.fb()).SetValue(row, true); }
                    catch { panel.GetType().GetProperty(Localization.Strings.fC())?.SetValue(panel, row); }
                    // The wait comes before FindPill because FindPill only accepts visible
                    // elements larger than 8×8.
                    TestHooks.Pause(700);
                }

                FrameworkElement pill = FindPill(panel, target);
                if (pill == null) { TestHooks.Log(Localization.Strings.Fz(), Localization.Strings.fc() + target); return; }

                // The rectangle is in device pixels; its center is used for both the glide and the
                // pulse.
                Rect rect = ScreenRect(pill);
                GlideCursor(new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2), 800);
                Highlight(rect, 1100);
                PulseClick(new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2));
                TestHooks.Pause(350);
                // Only the three special names set a caption. aN() shows an(), and the other two
                // show ap(). The caption sits 6 pixels below the target's bottom-left corner.
                if (caption != null)
                {
                    ShowCaption(new Point(rect.X, rect.Bottom + 6), caption == Localization.Strings.aN() ? Localization.Strings.an() : Localization.Strings.ap(), 1100);
                    TestHooks.Pause(700);
                }
            }
            catch (Exception ex) { TestHooks.Log(Localization.Strings.Fz(), Localization.Strings.fD() + ex.Message); }
        }

        /// <summary>Traveling mouse to center of a control, then a visible press.</summary>
        public static void HoverAndClickElement(FrameworkElement element)
        {
            try
            {
                // A null or hidden element is skipped silently, with no log entry.
                if (element == null || !element.IsVisible) return;
                var rect = ScreenRect(element);
                Point center = new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
                // Glide, highlight ring (600 ms, closed by timer) and pulse happen in sequence,
                // followed by a 300 ms pause.
                GlideCursor(center, 600);
                Highlight(rect, 600);
                PulseClick(center);
                TestHooks.Pause(300);
            }
            catch (Exception ex) { TestHooks.Log(Localization.Strings.Fz(), Localization.Strings.fd() + ex.Message); }
        }

        /// <summary>
        /// Sweeps the pointer (eased, like a person) to a control's center and highlights it,
        /// without a click pulse.
        /// </summary>
        public static void GlideToElement(FrameworkElement element, int durationMs = 550)
        {
            // Unlike HoverAndClickElement, errors here are swallowed without logging.
            try
            {
                if (element == null || !element.IsVisible) return;
                Rect rect = ScreenRect(element);
                GlideCursor(new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2), durationMs);
                Highlight(rect, 900);
            }
            catch { }
        }

        /// <summary>Moves the pointer to a control and shows a click pulse — no highlight ring, no caption.</summary>
        public static void HoverElement(FrameworkElement element)
        {
            try
            {
                if (element == null || !element.IsVisible) return;
                Rect rect = ScreenRect(element);
                Point center = new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
                // The glide is shorter here (350 ms) than in the other helpers, and no ring is
                // shown.
                GlideCursor(center, 350);
                PulseClick(center);
            }
            catch { }
        }

        /// <summary>Caption just outside the window, next to the given element. Best-effort.</summary>
        public static Window ShowCalloutBubble(Window owner, FrameworkElement control, string text)
        {
            try
            {
                // Returns null when an input is missing or the text is blank, so callers must
                // handle a null window.
                if (control == null || owner == null || string.IsNullOrWhiteSpace(text)) return null;
                // Scale turns the 360×96 logical bubble and the 14-unit gap into device pixels,
                // matching the coordinates from ScreenRect and PointToScreen.
                double scale = DpiScale();
                Rect controlRect = ScreenRect(control);
                // The owner window's bounds in screen pixels, built from its two corners.
                Rect ownerRect = new Rect(owner.PointToScreen(new Point(0, 0)),
                                     owner.PointToScreen(new Point(owner.ActualWidth, owner.ActualHeight)));

                double width = 360 * scale, height = 96 * scale, gap = 14 * scale;
                var workArea = SystemParameters.WorkArea;
                // fitsLeft checks room against screen x = 0; fitsRight compares against the work
                // area's right edge, converted to pixels.
                bool fitsLeft = ownerRect.Left - width - gap > 0;
                bool fitsRight = ownerRect.Right + gap + width < workArea.Right * scale;
                // A control in the window's left half goes left if left fits, or if right doesn't
                // fit either. A control in the right half goes left only when right doesn't fit
                // and left does. Example: window 200..1000, control center 300, fitsLeft false,
                // fitsRight true → right side.
                bool onLeft = (controlRect.X + controlRect.Width / 2) < (ownerRect.X + ownerRect.Width / 2) ? (fitsLeft || !fitsRight) : (!fitsRight && fitsLeft);
                double x = onLeft ? ownerRect.Left - width - gap : ownerRect.Right + gap;
                // The bubble is centered vertically on the control and clamped so it never starts
                // above y = 0.
                double y = Math.Max(0, controlRect.Y + controlRect.Height / 2 - height / 2);

                // The text is laid out right-to-left and right-aligned, wrapping within the fixed
                // bubble width.
                var panel = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(0x0B, 0x25, 0x45)),
                    CornerRadius = new CornerRadius(10),
                    BorderBrush = new SolidColorBrush(Accent), BorderThickness = new Thickness(2),
                    Padding = new Thickness(14, 10, 14, 10),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = text, Foreground = Brushes.White, FontSize = 17,
                        FontFamily = new System.Windows.Media.FontFamily(Localization.Strings.Co()), FlowDirection = System.Windows.FlowDirection.RightToLeft,
                        TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Right
                    }
                };
                // A little tail pointing at the control, so it's obvious what the note is about.
                var tail = new Polygon
                {
                    Fill = new SolidColorBrush(Accent), VerticalAlignment = VerticalAlignment.Center,
                    Points = onLeft
                        ? new PointCollection { new Point(0, 0), new Point(18, 11), new Point(0, 22) }
                        : new PointCollection { new Point(18, 0), new Point(0, 11), new Point(18, 22) }
                };
                // The tail is docked on the side facing the control: right when the bubble is on
                // the left, left otherwise. LastChildFill lets the panel take the remaining width.
                var row = new DockPanel { LastChildFill = true };
                DockPanel.SetDock(tail, onLeft ? Dock.Right : Dock.Left);
                row.Children.Add(tail);
                row.Children.Add(panel);

                // The bubble fades in over 220 ms. It is not closed automatically; the caller owns
                // the returned window.
                var shown = ShowOverlay(new Rect(x, y, width, height), row);
                shown.Opacity = 0;
                shown.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));

                // A line from the note's own tail to the control's edge, so there's never a
                // doubt which control is being described.
                double noteTail = onLeft ? x + width : x;
                // noteTail is the bubble edge facing the control; controlEdge sits 4 units (scaled
                // to pixels) outside the control's facing side.
                double controlEdge = onLeft ? controlRect.Left - 4 * scale : controlRect.Right + 4 * scale;
                // A connector is drawn only when the gap exceeds 6 units in pixels; at scale 1.5,
                // the gap must exceed 9 pixels.
                if (Math.Abs(controlEdge - noteTail) > 6 * scale)
                {
                    var span = new Border
                    {
                        Background = new SolidColorBrush(Accent)
                    };
                    double connectY = controlRect.Y + controlRect.Height / 2;
                    // A bar 3 units tall, centered on the control's middle, spanning between the
                    // two x values whichever comes first.
                    Window connector = ShowOverlay(new Rect(Math.Min(noteTail, controlEdge), connectY - 1.5 * scale,
                                         Math.Abs(controlEdge - noteTail), 3 * scale), span);
                    // Closing the bubble also closes the connector, so the caller only has to
                    // manage one window.
                    shown.Closed += (sender, args) => { try { connector.Close(); } catch { } };
                }
                return shown;
            }
            catch (Exception ex) { TestHooks.Log(Localization.Strings.Fz(), Localization.Strings.fE() + ex.Message); return null; }
        }

        /// <summary>A list of the files in a folder (the folder, then up to 12 files), anchored under the field.</summary>
        public static Window ShowFileListPopup(FrameworkElement control, string path)
        {
            try
            {
                // The path may be a folder or a file; for a file, its parent directory is listed.
                bool isFolder = Directory.Exists(path);
                string folder = isFolder ? path : Path.GetDirectoryName(path);
                // Returns null when there is no parent directory or the folder doesn't exist.
                if (folder == null || !Directory.Exists(folder)) return null;
                // Excludes names ending in the ki() or Hm() suffixes (case-insensitive) and names
                // starting with qO(). The rest are sorted by name and capped at 12.
                var files = Directory.GetFiles(folder).Select(Path.GetFileName).Where(fileName =>
                        !fileName.EndsWith(Localization.Strings.ki(), StringComparison.OrdinalIgnoreCase) &&
                        !fileName.EndsWith(Localization.Strings.Hm(), StringComparison.OrdinalIgnoreCase) &&
                        !fileName.StartsWith(Localization.Strings.qO()))
                    .OrderBy(fileName => fileName).Take(12).ToList();

                var list = new StackPanel();
                list.Children.Add(new TextBlock
                {
                    Text = Localization.Strings.fe() + folder, FontSize = 13, FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x0B, 0x25, 0x45)), Margin = new Thickness(0, 0, 0, 6),
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                foreach (string f in files)
                {
                    // When a folder was given, every row is marked selected; for a file, only the
                    // row with the same name (case-insensitive) is marked.
                    bool selected = isFolder || string.Equals(f, Path.GetFileName(path), StringComparison.OrdinalIgnoreCase);
                    list.Children.Add(new Border
                    {
                        Background = selected ? new SolidColorBrush(Color.FromRgb(0xCC, 0xE4, 0xF7)) : Brushes.Transparent,
                        BorderBrush = selected ? new SolidColorBrush(Color.FromRgb(0x99, 0xC9, 0xEF)) : Brushes.Transparent,
                        BorderThickness = new Thickness(1), Padding = new Thickness(6, 2, 6, 2),
                        Child = new TextBlock { Text = Localization.Strings.fF() + f, FontSize = 13, Foreground = Brushes.Black }
                    });
                }
                var frame = new Border
                {
                    Background = Brushes.White, BorderBrush = new SolidColorBrush(Accent), BorderThickness = new Thickness(2),
                    CornerRadius = new CornerRadius(6), Padding = new Thickness(12), Child = list
                };
                double scale = DpiScale();
                Rect controlRect = ScreenRect(control);
                // Height is 40 units plus 24 per row, in pixels. For example, 5 files → 160 units
                // → 200 pixels at scale 1.25. Width is at least 420 units.
                double height = (40 + files.Count * 24) * scale;
                // Placed 6 units below the control's left edge. It is not closed automatically;
                // the caller owns the window.
                return ShowOverlay(new Rect(controlRect.X, controlRect.Bottom + 6 * scale, Math.Max(controlRect.Width, 420 * scale), height), frame);
            }
            catch (Exception ex) { TestHooks.Log(Localization.Strings.Fz(), Localization.Strings.ff() + ex.Message); return null; }
        }

        /// <summary>
        /// A full-screen card drawn above the whole app: a kicker line over a white lead line and,
        /// optionally, a softer second line. Held on screen for <paramref name="durationMs"/> ms
        /// with a fade in/out.
        /// </summary>
        public static void ShowTitleCard(string title, string subtitle, int durationMs)
        {
            // WorkArea is already in WPF units, and this window is built directly rather than
            // through ShowOverlay, so no DPI division is applied.
            Rect workArea = SystemParameters.WorkArea;
            var lines = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            // The kicker line uses the E() string in the accent colour above the title.
            lines.Children.Add(new TextBlock
            {
                Text = Localization.Strings.E(), FontSize = 30, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Accent), HorizontalAlignment = HorizontalAlignment.Center,
                FontFamily = new System.Windows.Media.FontFamily(Localization.Strings.Co()), Margin = new Thickness(0, 0, 0, 18)
            });
            lines.Children.Add(new TextBlock
            {
                Text = title, FontSize = 46, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
                FontFamily = new System.Windows.Media.FontFamily(Localization.Strings.Co()), FlowDirection = System.Windows.FlowDirection.RightToLeft,
                TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = workArea.Width * 0.8
            });
            // The subtitle line is added only when the subtitle is not blank.
            if (!string.IsNullOrWhiteSpace(subtitle))
            {
                lines.Children.Add(new TextBlock
                {
                    Text = subtitle, FontSize = 24, Foreground = new SolidColorBrush(Color.FromRgb(0xC9, 0xD6, 0xE8)),
                    FontFamily = new System.Windows.Media.FontFamily(Localization.Strings.Co()), FlowDirection = System.Windows.FlowDirection.RightToLeft,
                    TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = workArea.Width * 0.75,
                    Margin = new Thickness(0, 18, 0, 0), LineHeight = 36
                });
            }
            var background = new Border
            {
                Background = new LinearGradientBrush(Color.FromRgb(0x0B, 0x25, 0x45), Color.FromRgb(0x13, 0x3E, 0x6E), 90),
                Child = lines
            };

            // Starting at opacity 0 avoids a full-opacity first frame before the fade.
            // ShowActivated false means the card is not activated when shown.
            Window card = new Window
            {
                WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
                Topmost = true, ShowInTaskbar = false, ShowActivated = false,
                Left = workArea.Left, Top = workArea.Top, Width = workArea.Width, Height = workArea.Height, Content = background, Opacity = 0
            };
            card.Show();
            card.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(400)));
            // The 400 ms fade-in runs during this pause, so the card is fully visible for about
            // durationMs − 400 ms.
            TestHooks.Pause(durationMs);
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(400));
            // The card closes only after the fade-out completes; it is never returned to the
            // caller.
            fade.Completed += (sender, args) => { try { card.Close(); } catch { } };
            card.BeginAnimation(UIElement.OpacityProperty, fade);
            // 450 ms outlasts the 400 ms fade, so the card has finished fading before the method
            // returns. Total blocking time is about durationMs + 450 ms.
            TestHooks.Pause(450);
        }

        /// <summary>
        /// Types <paramref name="text"/> into <paramref name="box"/> one character at a time,
        /// so the viewer sees it being entered.
        /// </summary>
        public static void TypeTextSlowly(TextBox box, string text, int delayMs = 55)
        {
            box.Focus();
            // The box is reset to the Cb() string before typing starts.
            box.Text = Localization.Strings.Cb();
            foreach (char c in text)
            {
                // Each character is appended as a separate Text change, and the caret is moved to
                // the end so the insertion point follows the text.
                box.Text += c;
                box.CaretIndex = box.Text.Length;
                // Total time is about text length × delayMs; for example, 20 characters × 55 ms =
                // 1100 ms.
                TestHooks.Pause(delayMs);
            }
        }
        #region Element lookup & geometry helpers

        private static FrameworkElement FindSettingsPanel()
        {
            // Searches already-loaded assemblies for the simple name qo(), then the type fG(). A
            // missing step yields null rather than throwing.
            Type panelType = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(assembly => assembly.GetName().Name == Localization.Strings.qo())?.GetType(Localization.Strings.fG());
            // Reads the static fg() property; a value that is not a FrameworkElement also yields
            // null.
            return panelType?.GetProperty(Localization.Strings.fg())?.GetValue(null) as FrameworkElement;
        }

        /// <summary>
        /// Among matching visible elements, the largest area wins, which is the opposite of the row
        /// lookup. This selects the whole pill rather than its inner text element.
        /// </summary>
        private static FrameworkElement FindPill(FrameworkElement panel, string name) =>
            Descendants(panel).Where(element => element.IsVisible && element.ActualWidth > 8 && element.ActualHeight > 8 &&
                                                MatchesTextTarget(element.DataContext, name))
                         .OrderByDescending(element => element.ActualWidth * element.ActualHeight).FirstOrDefault();

        private static bool MatchesTextTarget(object context, string name)
        {
            // The context's type full name must start with qP(); any other bound object is
            // rejected.
            if (context == null || !context.GetType().FullName.StartsWith(Localization.Strings.qP())) return false;
            // Reads the Ij() text property, falling back to Cb() when it is missing or not a
            // string.
            string text = ReadString(context, Localization.Strings.Ij()) ?? Localization.Strings.Cb();
            // A match requires the text to end with qp() plus the name (case-insensitive) and to
            // contain E() somewhere.
            return text.EndsWith(Localization.Strings.qp() + name, StringComparison.OrdinalIgnoreCase) &&
                   text.IndexOf(Localization.Strings.E(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string ReadString(object source, string propertyName)
        {
            // Returns null for a missing property, a non-string value, a throwing getter, or a
            // null source (the resulting exception is caught).
            try { return source.GetType().GetProperty(propertyName)?.GetValue(source) as string; }
            catch { return null; }
        }

        /// <summary>Depth-first walk of the visual tree so the target control can be anywhere in the layout.</summary>
        private static IEnumerable<FrameworkElement> Descendants(DependencyObject root)
        {
            // An explicit stack avoids deep recursion. Children are pushed in order and popped
            // last-first, so later siblings are visited first. Results are lazy, but ordering by
            // size forces a full walk.
            Stack<DependencyObject> stack = new Stack<DependencyObject>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                DependencyObject cur = stack.Pop();
                if (cur is FrameworkElement fe) yield return fe;

                int count = 0;
                // Only Visual and Visual3D nodes have visual children; anything else, or a failed
                // count, is treated as having none.
                try { if (cur is Visual || cur is System.Windows.Media.Media3D.Visual3D) count = VisualTreeHelper.GetChildrenCount(cur); }
                catch { }
                for (int i = 0; i < count; i++)
                    stack.Push(VisualTreeHelper.GetChild(cur, i));
            }
        }

        private static Rect ScreenRect(FrameworkElement element)
        {
            // PointToScreen returns device pixels and throws for an element not connected to a
            // presentation source; the public callers' try blocks catch this.
            Point topLeft = element.PointToScreen(new Point(0, 0));
            Point bottomRight = element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight));
            // Building the Rect from two corners normalizes it even if the corners come out
            // swapped.
            return new Rect(topLeft, bottomRight);
        }

        private static Point Center(FrameworkElement element)
        {
            Rect rect = ScreenRect(element);
            return new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
        }

        /// <summary>Glides the real OS cursor from wherever it is to the point over the given ms (ease in/out).</summary>
        private static void GlideCursor(Point target, int durationMs)
        {
            // The return value is ignored; the current position is the start of the path.
            GetCursorPos(out NativePoint cur);
            // At least 8 steps, otherwise one per 20 ms. For example, 800 ms gives 40 steps of 20
            // ms, and 100 ms gives 8 steps of 12 ms (integer division).
            int steps = Math.Max(8, durationMs / 20);
            for (int i = 1; i <= steps; i++)
            {
                double t = (double)i / steps;
                // Quadratic ease-in/out: t = 0.25 → 0.125, t = 0.5 → 0.5, t = 0.75 → 1 − 0.5²/2 =
                // 0.875.
                t = t < 0.5 ? 2 * t * t : 1 - Math.Pow(-2 * t + 2, 2) / 2; // ease in/out
                // Coordinates are truncated to int; the final step (t = 1) lands on the truncated
                // target.
                SetCursorPos((int)(cur.X + (target.X - cur.X) * t),
                             (int)(cur.Y + (target.Y - cur.Y) * t));
                TestHooks.Pause(durationMs / steps);
            }
        }

        /// <summary>
        /// The screen scale factor (DPI / 96) — needed when the monitor is scaled (e.g. 125% / 150%),
        /// otherwise the overlays would be placed off-target by the scale factor.
        /// </summary>
        private static double DpiScale()
        {
            try
            {
                // Reads a non-public static property of SystemParameters named by fH().
                PropertyInfo dpiProperty = typeof(SystemParameters).GetProperty(Localization.Strings.fH(),
                    BindingFlags.NonPublic | BindingFlags.Static);
                // The value is divided by 96; for example, 144 gives a scale of 1.5. A missing
                // property or any failure gives 1.0.
                return dpiProperty != null ? (int)dpiProperty.GetValue(null) / 96.0 : 1.0;
            }
            catch { return 1.0; }
        }

        private static Window ShowOverlay(Rect rect, UIElement content)
        {
            double scale = DpiScale(); // rect is in real device pixels; WPF positions are in device-independent units
            // A borderless, transparent, topmost, non-activating window that is not hit-testable.
            // It is shown immediately and returned; the caller decides when it closes.
            var w = new Window
            {
                WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
                Topmost = true, ShowInTaskbar = false, ShowActivated = false, IsHitTestVisible = false, Focusable = false,
                Left = rect.X / scale, Top = rect.Y / scale, Width = rect.Width / scale, Height = rect.Height / scale, Content = content
            };
            w.Show();
            return w;
        }

        private static void Highlight(Rect rect, int durationMs)
        {
            // Grows the rectangle by 5 pixels on each side (not scaled); for example, 100×30
            // becomes 110×40.
            rect.Inflate(5, 5);
            var ring = new Border
            {
                BorderBrush = new SolidColorBrush(Accent), BorderThickness = new Thickness(3),
                CornerRadius = new CornerRadius(5),
                Background = new SolidColorBrush(Color.FromArgb(0x30, Accent.R, Accent.G, Accent.B))
            };
            // The ring closes itself after durationMs without blocking the caller.
            CloseAfter(ShowOverlay(rect, ring), durationMs);
        }

        /// <summary>
        /// Makes the click unmissable: an expanding circular "pulse" at the point, so the
        /// viewer can tell what is being clicked.
        /// </summary>
        private static void PulseClick(Point point)
        {
            // 70 units scaled to pixels, so the pulse keeps the same visual size at any DPI.
            double size = 70 * DpiScale();
            var circle = new Ellipse
            {
                Stroke = new SolidColorBrush(Accent), StrokeThickness = 4,
                Fill = new SolidColorBrush(Color.FromArgb(0x50, Accent.R, Accent.G, Accent.B)),
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new ScaleTransform(0.2, 0.2)
            };
            // The overlay is centered on the point; the circle then grows from 0.2 to full size
            // over 450 ms around its middle.
            var overlay = ShowOverlay(new Rect(point.X - size / 2, point.Y - size / 2, size, size), circle);
            var anim = TimeSpan.FromMilliseconds(450);
            ((ScaleTransform)circle.RenderTransform).BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.2, 1.0, anim));
            ((ScaleTransform)circle.RenderTransform).BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.2, 1.0, anim));
            // The fade (650 ms) outlasts the growth (450 ms), so the ring is already fading as it
            // reaches full size.
            circle.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1.0, 0.0, TimeSpan.FromMilliseconds(650)));
            TestHooks.Pause(250);
            // The close timer starts after the 250 ms pause, so the overlay lives about 750 ms,
            // which is long enough for the 650 ms fade to finish.
            CloseAfter(overlay, 500);
        }

        /// <summary>A small caption box at the given screen point, closed after the given ms.</summary>
        private static void ShowCaption(Point point, string text, int durationMs)
        {
            // A fixed 170×36-unit box; the text is prefixed with fh() and is not wrapped.
            var box = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x0B, 0x25, 0x45)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10, 5, 10, 5),
                Child = new TextBlock
                {
                    Text = Localization.Strings.fh() + text, Foreground = Brushes.White, FontSize = 14,
                    FontFamily = new System.Windows.Media.FontFamily(Localization.Strings.Co()), FontWeight = FontWeights.SemiBold
                }
            };
            double scale = DpiScale();
            CloseAfter(ShowOverlay(new Rect(point.X, point.Y, 170 * scale, 36 * scale), box), durationMs);
        }

        private static void CloseAfter(Window window, int delayMs)
        {
            // The timer runs on the current thread's dispatcher and fires once: it stops itself on
            // the first tick. Close errors, such as a window already closed, are ignored.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(delayMs) };
            timer.Tick += (sender, args) =>
            {
                timer.Stop();
                try { window.Close(); } catch { }
            };
            timer.Start();
        }

        #endregion

        /// <summary>
        /// Sequential layout with two ints matches the point structure GetCursorPos fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativePoint
        {
            public int X;
            public int Y;
        }
    }
}
