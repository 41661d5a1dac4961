/*
 * A modeless, single-instance WPF window that shows and controls McpServer. A toggle starts or
 * stops the server, two checkboxes write ConnectionSettings.AutoStart and ReadOnly as they change,
 * and text panels report recent activity, per-app setup state from AiApps, and call statistics.
 * ShowFor creates the one window or re-activates it, holding it in a static field that is cleared
 * on close. On Loaded the server is started if it is not running, then Refresh runs at once and
 * every two seconds from a DispatcherTimer that Closed stops. Refresh redraws status each time but
 * re-queries app states at most every ten seconds, gated by setUpCheckedAt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using ZensaRen.Ai;
using Licensing;
using Localization;

namespace ZensaRen.Ui
{
    public class BetaConnectionWindow : Window
    {
        /// <summary>
        /// The one open window, or null when none is open; ShowFor sets it and the Closed handler
        /// clears it.
        /// </summary>
        private static BetaConnectionWindow instance;
        private readonly AiRevitBridge bridge;
        /// <summary>
        /// Clickable pill whose background Refresh sets from McpServer.IsRunning, with the knob
        /// moved left or right inside it; clicking it flips the server on or off.
        /// </summary>
        private readonly Border toggle = new Border {
            Width = 34, Height = 18, CornerRadius = new CornerRadius(9), Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center
        };
        private readonly Ellipse knob = new Ellipse { Width = 14, Height = 14, Fill = Brushes.White,
            Margin = new Thickness(2) };
        private readonly TextBlock statusText = new TextBlock { VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0) };
        private readonly CheckBox autoStart = new CheckBox { Content = UiStrings.DO(), Margin = new Thickness(0, 0, 0, 8) };
        private readonly StackPanel activityPanel = new StackPanel();
        private readonly StackPanel appsPanel = new StackPanel();
        private readonly CheckBox readOnly = new CheckBox { Content = UiStrings.Do() };
        private readonly TextBlock statsText = new TextBlock();
        private readonly TextBlock lastToolText = new TextBlock { Margin = new Thickness(0, 4, 0, 0) };
        private readonly TextBlock modeText = new TextBlock {
            Foreground = BetaDialog.Muted, FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        };
        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so the Refresh it drives can touch controls
        /// directly.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        /// <summary>
        /// Starting at MinValue makes the first Refresh see a huge gap and scan the apps
        /// immediately.
        /// </summary>
        private DateTime setUpCheckedAt = DateTime.MinValue;
        /// <summary>
        /// Snapshot of each app's state keyed by app name, replaced whenever the ten-second scan
        /// runs.
        /// </summary>
        private Dictionary<string, AiApps.State> appStates = new Dictionary<string, AiApps.State>();

        /// <summary>
        /// Opens the window. It returns at once — Revit's command keeps running — so the window can be used while
        /// working in Revit.
        /// </summary>
        public static void ShowFor(IntPtr owner, AiRevitBridge bridge)
        {
            // A second call reuses the open window, restoring it if minimized and bringing it
            // forward, instead of building another.
            if (instance != null)
            {
                if (instance.WindowState == WindowState.Minimized) instance.WindowState = WindowState.Normal;
                instance.Activate();
                return;
            }
            instance = new BetaConnectionWindow(owner, bridge);
            // Clearing the field on close lets the next ShowFor build a fresh window rather than
            // activate a closed one.
            instance.Closed += (s, e) => instance = null;
            instance.Show();
        }

        private BetaConnectionWindow(IntPtr owner, AiRevitBridge bridge)
        {
            this.bridge = bridge;
            Title = UiStrings.E();
            WindowBranding.ApplyIcon(this);
            Width = 480;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            // Centering on the owner is only possible when a native owner handle was supplied.
            WindowStartupLocation = owner != IntPtr.Zero ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
            ShowInTaskbar = false;
            FontFamily = new FontFamily(UiStrings.Co());
            FontSize = 12.5;
            Background = Brushes.White;
            UseLayoutRounding = true;
            // Setting the native owner handle makes this window owned by that host window, so it
            // stays above it and minimizes with it.
            if (owner != IntPtr.Zero) new WindowInteropHelper(this).Owner = owner;

            var root = new DockPanel();
            var header = new Border {
                Background = BetaDialog.Navy, Padding = new Thickness(16, 12, 16, 12),
                Child = WindowBranding.WrapWithIcon(new StackPanel {
                    Children = {
                        new TextBlock { Text = UiStrings.bj(), Foreground = Brushes.White, FontSize = 15,
                                        FontWeight = FontWeights.SemiBold },
                        new TextBlock { Text = UiStrings.DP(), Foreground = new SolidColorBrush(
                                        Color.FromArgb(217, 255, 255, 255)), FontSize = 12, TextWrapping = TextWrapping.Wrap }
                    }
                })
            };
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            var actionButton = BetaDialog.CreateButton(UiStrings.Dq(), false);
            // The action button drops down a menu of apps anchored below itself.
            actionButton.Click += (s, e) => ShowAppMenu(actionButton);
            var closeButton = BetaDialog.CreateButton(UiStrings.Cy(), true);
            // IsCancel lets the Escape key trigger this button, which closes the window.
            closeButton.IsCancel = true;
            closeButton.Click += OnCloseClick;
            var buttons = new StackPanel {
                Orientation = Orientation.Horizontal,
                Children = { actionButton, closeButton }
            };
            // The buttons sit in the Auto-width second column, while the status dot and text take
            // the star column on the left.
            Grid.SetColumn(buttons, 1);

            var footer = new Border {
                Background = BetaDialog.FooterBg, BorderBrush = BetaDialog.Line, BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(16, 10, 16, 10),
                Child = new Grid {
                    ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                                          new ColumnDefinition { Width = GridLength.Auto } },
                    Children = {
                        new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
                            Children = {
                                new Ellipse { Width = 7, Height = 7, Fill = BetaDialog.CreateBrush(UiStrings.Dp()),
                                    Margin = new Thickness(0, 0, 6, 0) },
                                new TextBlock { Text = UiStrings.DQ(), Foreground = BetaDialog.Muted, FontSize = 11 }
                            } },
                        buttons
                    }
                }
            };
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);

            var body = new StackPanel { Margin = new Thickness(16, 12, 16, 14) };
            body.Children.Add(Section(UiStrings.DR()));

            // The knob is the toggle's only child; Refresh slides it by switching its
            // HorizontalAlignment.
            toggle.Child = knob;
            toggle.MouseLeftButtonUp += OnToggleClick;
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 8) };
            row.Children.Add(toggle);
            row.Children.Add(statusText);
            body.Children.Add(row);

            // IsChecked is assigned before the Checked and Unchecked handlers are attached, so
            // loading the stored value does not fire a handler that writes it straight back.
            autoStart.IsChecked = ConnectionSettings.AutoStart;
            autoStart.Checked += (s, e) => ConnectionSettings.AutoStart = true;
            autoStart.Unchecked += (s, e) => ConnectionSettings.AutoStart = false;
            body.Children.Add(autoStart);

            body.Children.Add(activityPanel);
            body.Children.Add(Section(UiStrings.Dr()));
            body.Children.Add(appsPanel);

            body.Children.Add(Section(UiStrings.DS()));
            readOnly.IsChecked = ConnectionSettings.ReadOnly;
            readOnly.Checked += (s, e) => ConnectionSettings.ReadOnly = true;
            readOnly.Unchecked += (s, e) => ConnectionSettings.ReadOnly = false;
            body.Children.Add(readOnly);
            body.Children.Add(Section(UiStrings.Ds()));
            body.Children.Add(statsText);
            body.Children.Add(lastToolText);
            body.Children.Add(modeText);

            root.Children.Add(body);
            Content = root;

            timer.Tick += (s, e) => Refresh();
            // Opening the window turns the server on if it is off, and the immediate Refresh fills
            // the panels without waiting two seconds for the first tick.
            Loaded += (s, e) => { if (!McpServer.IsRunning) McpServer.Start(bridge); Refresh(); timer.Start(); };
            // Stopping the timer on close keeps Refresh from running against a window that is
            // gone.
            Closed += (s, e) => timer.Stop();
        }

        /// <summary>
        /// Builds a muted section heading, upper-casing the text with the invariant culture.
        /// </summary>
        private static TextBlock Section(string text) => new TextBlock {
            Text = text.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = BetaDialog.Muted, Margin = new Thickness(0, 8, 0, 4)
        };

        /// <summary>
        /// Redraws the toggle, the activity lines, the app list (only when the ten-second gate
        /// allows), the call statistics and the mode note.
        /// </summary>
        private void Refresh()
        {
            bool running = McpServer.IsRunning;
            toggle.Background = running ? BetaDialog.Action : BetaDialog.FieldLine;
            knob.HorizontalAlignment = running ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            statusText.Text = running ? UiStrings.Dt() : UiStrings.DT();

            // The activity lines are cleared and rebuilt on every call, so nothing piles up
            // between ticks.
            activityPanel.Children.Clear();
            var lastRequest = McpServer.LastRequest;
            // When no client name is recorded, a fixed UiStrings label is shown instead of a
            // friendly name.
            string client = string.IsNullOrEmpty(McpServer.LastClient) ? UiStrings.DU() : FriendlyClientName(McpServer.LastClient);
            if (running && lastRequest.HasValue)
            {
                var ago = DateTime.Now - lastRequest.Value;
                // The dot is marked ok only for requests under ten minutes old: a request 3
                // minutes ago gives ok true, one 12 minutes ago gives ok false.
                AddLine(activityPanel, ago.TotalMinutes < 10, client + UiStrings.Du() + FormatAgo(ago));
            }
            else if (running)
            {
                AddLine(activityPanel, false, UiStrings.DV());
            }
            // An error line is shown only while the server is running.
            if (running && !string.IsNullOrEmpty(McpServer.LastError))
                AddLine(activityPanel, false, UiStrings.Dv() + McpServer.LastError);

            // With the two-second timer, a scan at t=0 is skipped at t=2, 4, 6 and 8 and repeated
            // at t=10, so the app list is rebuilt about every fifth tick.
            if ((DateTime.Now - setUpCheckedAt).TotalSeconds >= 10)
            {
                setUpCheckedAt = DateTime.Now;
                // App names must be unique, because ToDictionary throws on a duplicate key.
                appStates = AiApps.All.ToDictionary(app => app.Name, AiApps.StateOf);
                appsPanel.Children.Clear();
                foreach (var app in AiApps.All)
                {
                    var state = appStates[app.Name];
                    // Only SetUp gets the ok dot; NotInstalled lines are dimmed; NoTools lines get
                    // the needs-setup dot plus the app's Hint as a note underneath.
                    AddLine(appsPanel, state == AiApps.State.SetUp, app.Name + UiStrings.DW() + (state == AiApps.State.SetUp
                        ? UiStrings.DY()
                        : state == AiApps.State.NoTools ? UiStrings.DX() : state == AiApps.State.NotSetUp ? UiStrings.Dx() : UiStrings.Dw()),
                        dimmed: state == AiApps.State.NotInstalled, needsSetUp: state == AiApps.State.NoTools,
                        note: state == AiApps.State.NoTools ? app.Hint : null);
                }
            }
            int calls = McpServer.CallsToday;
            // The singular or plural word is chosen by whether calls equals exactly 1.
            statsText.Text = calls + UiStrings.Dy() + (calls == 1 ? UiStrings.Cb() : UiStrings.DZ()) + UiStrings.Dz();
            // LastToolTime.Value must have a value whenever LastTool is non-null, or reading
            // .Value throws InvalidOperationException.
            lastToolText.Text = McpServer.LastTool != null
                ? UiStrings.da() + McpServer.LastTool + UiStrings.DW() + McpServer.LastToolTime.Value.ToString(UiStrings.dB())
                : UiStrings.dA();
            modeText.Text = ConnectionSettings.ReadOnly ? UiStrings.dC() : UiStrings.db();
        }

        /// <summary>Known AI guests by client name — not exhaustive.</summary>
        private static string FriendlyClientName(string c)
        {
            // Matching is case-insensitive on the lowercased name and the first check that matches
            // wins, so the order of the tests matters; a name matching none is returned unchanged.
            string l = c.ToLowerInvariant();
            if (l.Contains(UiStrings.dc())) return UiStrings.dD();
            if (l.Contains(UiStrings.dd())) return UiStrings.dE();
            if (l.Contains(UiStrings.de()) || l.Contains(UiStrings.dF())) return UiStrings.df();
            if (l.Contains(UiStrings.dG()) || l.Contains(UiStrings.dg())) return UiStrings.dH();
            if (l.Contains(UiStrings.dh())) return UiStrings.dI();
            return c;
        }

        /// <summary>
        /// Adds one status row: a dot and wrapped text, with an optional muted note under the text
        /// and reduced opacity when dimmed.
        /// </summary>
        private static void AddLine(StackPanel panel, bool ok, string text, bool dimmed = false, bool needsSetUp = false,
                                    string note = null)
        {
            var line = new StackPanel {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(2, 0, 0, 5),
                Opacity = dimmed ? 0.55 : 1
            };
            // With a note, the dot is top-aligned and pushed down 5 pixels so it lines up with the
            // first line of text rather than the middle of both.
            line.Children.Add(new Ellipse {
                Width = 8, Height = 8, Margin = new Thickness(0, note != null ? 5 : 0, 8, 0),
                VerticalAlignment = note != null ? VerticalAlignment.Top : VerticalAlignment.Center,
                Fill = ok ? BetaDialog.CreateBrush(UiStrings.Dp()) : needsSetUp ? BetaDialog.CreateBrush(UiStrings.di()) : BetaDialog.FieldLine
            });
            var textBlock = new StackPanel();
            // MaxWidth makes long text wrap inside the 480-pixel window instead of widening it.
            textBlock.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 410 });
            if (!string.IsNullOrEmpty(note))
                textBlock.Children.Add(new TextBlock {
                    Text = note, TextWrapping = TextWrapping.Wrap, MaxWidth = 410,
                    FontSize = 11.5, Foreground = BetaDialog.Muted
                });
            line.Children.Add(textBlock);
            panel.Children.Add(line);
        }

        /// <summary>
        /// Values are truncated, not rounded: 45.9 s gives "45" seconds; 90 s gives TotalMinutes
        /// 1.5, cast to 1, so the singular word is used; from 60 minutes on, the absolute time is
        /// shown, computed as now minus ago.
        /// </summary>
        private static string FormatAgo(TimeSpan ago)
        {
            if (ago.TotalSeconds < 60) return (int)ago.TotalSeconds + UiStrings.dL();
            if (ago.TotalMinutes < 60) return (int)ago.TotalMinutes + UiStrings.dK()
                + ((int)ago.TotalMinutes == 1 ? UiStrings.Cb() : UiStrings.DZ()) + UiStrings.dk();
            return UiStrings.dJ() + DateTime.Now.Subtract(ago).ToString(UiStrings.dj());
        }

        private void ShowAppMenu(Button anchor)
        {
            // The menu is rebuilt on each click and asks AiApps.StateOf live rather than using the
            // cached appStates, so it can be fresher than the list.
            var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            foreach (var app in AiApps.All)
            {
                var state = AiApps.StateOf(app);
                var item = new MenuItem {
                    Header = (app.NoTools ? app.Name + UiStrings.dl() : app.Name) + (state == AiApps.State.SetUp
                        ? UiStrings.dn()
                        : state == AiApps.State.NoTools ? UiStrings.dm()
                        : state == AiApps.State.NotInstalled ? UiStrings.dN() : UiStrings.dM()),
                    IsEnabled = state == AiApps.State.NotSetUp
                };
                // Each item captures its own app, since a foreach variable is scoped to each
                // iteration.
                item.Click += (s, e) => SetUpApp(app);
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        private void SetUpApp(AiApps.App app)
        {
            // The state is read after AiApps.SetUp runs, so alreadyDone is true when the app ends
            // up in the SetUp state.
            var written = AiApps.SetUp(app);
            bool alreadyDone = AiApps.StateOf(app) == AiApps.State.SetUp;
            var messages = new List<string>();
            // The restart note, when added, comes before the messages returned by SetUp.
            if (alreadyDone) messages.Add(app.RestartNote);
            messages.AddRange(written);

            BetaToast.Show(new System.Windows.Interop.WindowInteropHelper(this).Handle, UiStrings.bj(),
                  alreadyDone ? app.Name + UiStrings.@do() : app.Name + UiStrings.dO(),
                  alreadyDone && written.Count == 0 ? BetaToast.Kind.Success : BetaToast.Kind.Warning,
                  messages);
            setUpCheckedAt = DateTime.MinValue;   // refresh the list right away
            Refresh();
        }

        private void OnCloseClick(object s, RoutedEventArgs e) => Close();

        private void OnToggleClick(object s, MouseButtonEventArgs e)
        {
            // Refresh runs right after the flip so the pill and status text change at once instead
            // of on the next tick.
            if (McpServer.IsRunning) McpServer.Stop(); else McpServer.Start(bridge);
            Refresh();
        }
    }
}
