using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZensaRen;
using ZensaRen.Infrastructure;
using Localization;

namespace ZensaRen.Ui
{
    /// <summary>Small progress window shown on its own thread while the host is busy;
    /// a marquee bar until a step total is set.</summary>
    public static class BetaBusy
    {
        /// <summary>
        /// A job that finishes within one second never shows a window.
        /// </summary>
        private const int ShowDelayMs = 1000;
        private static System.Threading.ManualResetEvent stopSignal;
        private static IntPtr lastOwner;
        private static string lastTitle;
        private static int stepTotal, stepCount;
        /// <summary>
        /// Written by the caller's thread and read by the busy thread's timer.
        /// </summary>
        private static volatile string phaseText;
        private static ManualResetEvent showSignal;
        // SetWindowPos flags for the reposition.
        private const uint SwpNoSize = 0x0001;      // SWP_NOSIZE  — keep the size
        private const uint SwpNoZOrder = 0x0004;    // SWP_NOZORDER — keep the z-order
        private const uint SwpNoActivate = 0x0010;  // SWP_NOACTIVATE — never steal the host's focus

        [StructLayout(LayoutKind.Sequential)]
        private struct NativeRect { public int Left, Top, Right, Bottom; } // the RECT layout GetWindowRect writes

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out NativeRect rect);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

        // IsWindowEnabled — false while the host is blocked by a modal dialog.
        [DllImport("user32.dll")]
        private static extern bool IsWindowEnabled(IntPtr hWnd);

        /// <summary>Sets the phase text shown above the bar and the step total;
        /// <paramref name="show"/> opens the window without waiting for the delay.</summary>
        public static void Phase(string text, int total, bool show = false)
        {
            // Setting the text also resets the step count through Total, so each phase counts from
            // zero.
            phaseText = text;
            Total(total);
            // Before the first Start there is no show signal and this does nothing.
            if (show) showSignal?.Set();
        }

        /// <summary>Is the progress window currently started? True only while inside
        /// <see cref="While(IntPtr,string)"/> or between <see cref="Start"/> and <see cref="Stop"/>.</summary>
        public static bool Running => stopSignal != null;

        /// <summary>Sets the number of steps and resets the count.</summary>
        public static void Total(int total)
        {
            stepCount = 0;
            // A negative total becomes 0, which keeps the marquee.
            stepTotal = System.Math.Max(total, 0);
        }

        /// <summary>Counts one more step.</summary>
        public static void Step() => Interlocked.Increment(ref stepCount);

        /// <summary>Opens the progress window on a background STA thread after a short delay,
        /// centred on the host window. Calling again replaces the previous one.</summary>
        public static void Start(IntPtr owner, string title)
        {
            // The previous busy thread is signalled to close before the signal fields are
            // replaced.
            Stop();
            stepTotal = stepCount = 0; phaseText = null;         // indeterminate until the caller sets the total
            // In test mode no signal is created, so Running stays false and Resume has nothing to
            // reopen.
            if (TestHooks.Active) return;                        // tests never draw a window
            lastOwner = owner;                                   // the host window the progress is centred on
            lastTitle = title;                                   // its caption, for a resume
            // The thread captures these locals, so a later Start that replaces the static fields
            // never changes which signals an older thread waits on.
            ManualResetEvent stop = stopSignal = new ManualResetEvent(false);
            ManualResetEvent show = showSignal = new ManualResetEvent(false);
            try
            {
                // As a background thread it does not keep the process alive.
                Thread thread = new Thread(() => RunBusyWindow(owner, title, stop, show)) { IsBackground = true, Name = UiStrings.Dm() }; // WPF needs STA
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }
            catch
            {
                // The thread never started, so Running reports false.
                stopSignal = null;
            }
        }

        /// <summary>Closes the progress if up.</summary>
        public static void Stop()
        {
            // The field is cleared before Set, so Running turns false at once, and a second Stop
            // finds null and does nothing.
            ManualResetEvent x = stopSignal;
            stopSignal = null;
            x?.Set();
        }
        /// <summary>Re-opens the progress window with the last host/title.</summary>
        public static void Resume()
        {
            if (lastTitle != null)
                Start(lastOwner, lastTitle);
        }

        /// <summary>Starts the bar and closes it when the returned object is disposed —
        /// use it as <c>using</c> around the work.</summary>
        public static IDisposable While(IntPtr owner, string title)
        {
            Start(owner, title);
            // Dispose calls the static Stop, so it closes whichever progress is current at that
            // moment.
            return new BusyScope();
        }

        /// <summary>Busy thread: waits for the stop or show signal (or the delay), then shows
        /// the window and runs its dispatcher until stopped. A fast job opens nothing.</summary>
        private static void RunBusyWindow(IntPtr owner, string title, ManualResetEvent stop, ManualResetEvent show)
        {
            try
            {
                // WaitAny returns the lowest signalled index, so stop (0) wins over show (1).
                // Timing out after the delay also falls through to showing.
                if (WaitHandle.WaitAny(new WaitHandle[] { stop, show }, ShowDelayMs) == 0) return; // work already finished
                // Catches a stop that arrives between the wait and here.
                if (stop.WaitOne(0)) return; // done in the meantime

                // The window is created on this thread and belongs to this thread's dispatcher.
                Window busyWindow = CreateBusyWindow(title, out ProgressBar progressBar, out TextBlock countText, out TextBlock messageText);
                // Shared state is only read in this 150 ms tick, so the worker threads never touch
                // WPF objects.
                DispatcherTimer timer = new DispatcherTimer(DispatcherPriority.Normal, busyWindow.Dispatcher);
                timer.Interval = TimeSpan.FromMilliseconds(150);
                timer.Tick += (s, e) =>
                {
                    if (stop.WaitOne(0))
                    {
                        timer.Stop();
                        busyWindow.Close();
                        // Shutting down the dispatcher makes Dispatcher.Run return, which ends the
                        // thread.
                        busyWindow.Dispatcher.InvokeShutdown();
                        return;
                    }
                    // The window is hidden, not closed, while a modal dialog blocks the host, and
                    // it reappears once the host is enabled again.
                    bool hostBlocked = owner != IntPtr.Zero && !IsWindowEnabled(owner); // host disabled by a modal dialog
                    busyWindow.Visibility = hostBlocked ? Visibility.Hidden : Visibility.Visible;
                    string phase = phaseText;                              // latest phase text
                    // An empty phase keeps the last text shown.
                    if (!string.IsNullOrEmpty(phase) && messageText.Text != phase) messageText.Text = phase;
                    // The total is read once, so the bar maximum, the count and the percent all
                    // use the same value.
                    int total = stepTotal;
                    // The step just counted is treated as still pending. With total 4 and three
                    // Step calls, done = 2, shown as 2 of 4, 50%. done is clamped to 0..total.
                    int done = System.Math.Max(System.Math.Min(stepCount - 1, total), 0);
                    if (total <= 0)
                    {
                        progressBar.IsIndeterminate = true;                // nothing announced — keep the marquee
                        countText.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        progressBar.IsIndeterminate = false;               // determinate: parked on the pending step
                        progressBar.Maximum = total;
                        progressBar.Value = done;
                        // The percent truncates, e.g. 1 of 3 gives 33. The total <= 0 branch above
                        // rules out division by zero.
                        countText.Text = done + UiStrings.dv() + total + UiStrings.dW() + (int)(100d * done / total) + UiStrings.dw(); // steps · percent, one line
                        countText.Visibility = Visibility.Visible;
                    }
                };
                // Centring waits for Loaded, when the native handle and the final size exist.
                busyWindow.Loaded += (s, e) => CenterOnOwner(busyWindow, owner);
                timer.Start();
                busyWindow.Show();
                // Blocks until the tick calls InvokeShutdown. Any exception ends the thread
                // quietly instead of escaping an unhandled background thread.
                Dispatcher.Run();
            }
            catch
            {
            }
        }

        private static Window CreateBusyWindow(string title, out ProgressBar progressBar, out TextBlock countText, out TextBlock messageText)
        {
            // AllowsTransparency requires WindowStyle.None, and WPF rejects the pair otherwise.
            Window busyWindow = new Window
            {
                Title = UiStrings.E(),
                Width = 340,
                SizeToContent = SizeToContent.Height,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,                          // rounded card with a drop shadow
                Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = false,                              // never steal the host's focus
                Focusable = false,
                Topmost = true,                                     // stays above the host
                FontFamily = new FontFamily(UiStrings.Co()),
                FontSize = 12.5,
                UseLayoutRounding = true
            };
            StackPanel content = new StackPanel { Margin = new Thickness(18, 14, 18, 16) };
            StackPanel titleRow = new StackPanel { Orientation = Orientation.Horizontal };
            BitmapImage brandImage = global::Licensing.WindowBranding.LoadImage(UiStrings.DN());      // brand image, just left of the title
            if (brandImage != null)
                titleRow.Children.Add(new Image
                {
                    Source = brandImage, Width = 20, Height = 20,
                    Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center
                });
            titleRow.Children.Add(new TextBlock
            {
                Text = title,
                FontWeight = FontWeights.SemiBold, FontSize = 13.5,
                Foreground = BetaDialog.Navy,
                VerticalAlignment = VerticalAlignment.Center
            });
            content.Children.Add(titleRow);
            // The current phase text.
            messageText = new TextBlock
            {
                Text = phaseText ?? UiStrings.Dn(),
                Foreground = BetaDialog.Muted, Margin = new Thickness(0, 4, 0, 8),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            content.Children.Add(messageText);
            ProgressBar x = new ProgressBar
            {
                Height = 8,
                IsIndeterminate = true,                             // a marquee until the caller sets the total
                Foreground = BetaDialog.Action,
                Background = BetaDialog.FooterBg,
                BorderThickness = new Thickness(0)
            };
            progressBar = x;
            content.Children.Add(progressBar);
            countText = new TextBlock                               // the step count and percent under the bar
            {
                Foreground = BetaDialog.Muted,
                FontSize = 11.5,
                Margin = new Thickness(0, 8, 0, 0),
                Visibility = Visibility.Collapsed
            };
            content.Children.Add(countText);
            DockPanel card = new DockPanel();
            Border accent = new Border                              // a vertical accent bar
            {
                Background = BetaDialog.Action,
                Width = 5,
                CornerRadius = new CornerRadius(6, 0, 0, 6)         // matches the card's left corners
            };
            DockPanel.SetDock(accent, Dock.Left);
            card.Children.Add(accent);
            // Added last, so the content fills the space right of the accent bar.
            card.Children.Add(content);
            Window window = busyWindow;
            Border border = new Border
            {
                Background = Brushes.White,
                BorderBrush = BetaDialog.Line, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(10),                         // gutter for the shadow
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 14, ShadowDepth = 2, Opacity = 0.25, Direction = 270
                }
            };
            border.Child = card;
            window.Content = border;
            return busyWindow;
        }

        /// <summary>Centres the busy window on the host window; if either rect can't be
        /// read it stays where it opened.</summary>
        private static void CenterOnOwner(Window window, IntPtr owner)
        {
            IntPtr handle = new WindowInteropHelper(window).Handle;
            NativeRect ownerRect, windowRect;
            if (owner == IntPtr.Zero || !GetWindowRect(owner, out ownerRect) || !GetWindowRect(handle, out windowRect)) return;
            // Integer centring: owner Left 100 and Right 1100 with a 360-wide window gives 100 +
            // (1000 - 360) / 2 = 420. Negative monitor coordinates work the same way.
            int left = ownerRect.Left + (ownerRect.Right - ownerRect.Left - (windowRect.Right - windowRect.Left)) / 2;
            int top = ownerRect.Top + (ownerRect.Bottom - ownerRect.Top - (windowRect.Bottom - windowRect.Top)) / 2;
            // The zero size and the zero insert-after handle are ignored because of the NoSize and
            // NoZOrder flags.
            SetWindowPos(handle, IntPtr.Zero, left, top, 0, 0, SwpNoSize | SwpNoZOrder | SwpNoActivate);
        }


        private sealed class BusyScope : IDisposable
        {
            public void Dispose() => Stop();
        }
    }
}
