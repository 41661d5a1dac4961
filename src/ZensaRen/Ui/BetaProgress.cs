using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.Windows.Media;
using Autodesk.Revit.UI;
using Localization;

namespace ZensaRen.Ui;

/// <summary>
/// Indeterminate-ish progress window shown while a long Import/Export runs. Uses the same banner chrome as
/// the Dialogs/Presets. Two-phase, like <see cref="BetaBusy"/>: NOTHING is created until the operation has already
/// taken longer than <c>delayMs</c> (so short runs / keyless test machines never spawn a window), and once shown the
/// caller pumps <see cref="Report"/> ~20×/s from its own thread (throttled internally). Cooperative cancel via
/// <see cref="Cancelled"/>; never throws — a botched window just degrades to no progress UI.
/// </summary>
public sealed class BetaProgress : IDisposable
{
	/// <summary>
	/// Started at construction, so the show delay counts from when the operation began, not from
	/// the first Report call.
	/// </summary>
	readonly Stopwatch _creep = Stopwatch.StartNew();
	readonly nint _owner;
	readonly string _title;
	string _cancelTip = UiStrings.dV();

	/// <summary>Optional hover/link text for the Cancel button: what specifically cancelling skips, shown via
	/// <c>BetaDialog.SmallButton(tip:)</c>.</summary>
	public string CancelTip { get => _cancelTip; set => _cancelTip = value; }

	readonly int _delayMs;
	int _total;                                  // 0 → indeterminate bar
	int _done;
	long _lastUiMs;
	Window? _win;
	ProgressBar? _bar;
	TextBlock? _statusText;
	TextBlock? _countText;
	Button? _cancelBtn;

	public bool Cancelled { get; private set; }

	public BetaProgress(nint ownerHandle, string title, int total, int delayMs = 700)
	{
		BetaBusy.Stop();                         // IX-101: a progress window must own the screen alone
		_owner = ownerHandle;
		_title = title;
		// A negative total is clamped to 0, which selects the indeterminate bar.
		_total = Math.Max(total, 0);
		_delayMs = delayMs;
	}

	/// <summary>The show delay appropriate for a batch of known files: a real, large file (≥ 5 MB) means a long run
	/// worth a window on hardware we have never seen — small runs stay delayed (and test/keyless never reach here).</summary>
	public static int DelayForFiles(IEnumerable<string> paths)
	{
		foreach (string p in paths)
		{
			// Any one file of at least 5 × 1024 × 1024 = 5,242,880 bytes means no delay at all.
			// Paths that are empty, missing or unreadable are skipped, so an all-skipped or empty
			// list gets the default 700 ms.
			try { if (!string.IsNullOrEmpty(p) && new System.IO.FileInfo(p).Length >= 5L * 1024 * 1024) return 0; } catch { }
		}
		return 700;
	}

	public void Reset(int total)
	{
		// Only the count changes here. The stopwatch, the throttle and any open window are kept.
		_total = Math.Max(total, 0);
		_done = 0;
	}

	/// <summary>Advance by one and refresh (rate-limited to ~20 Hz).</summary>
	public bool Step(string? status = null)
	{
		_done++;
		return Report(status);
	}

	/// <summary>
	/// Refresh from the caller's thread; pumps the dispatcher (so Cancel works) then repaints at most ~20×/s.
	/// Returns false once Cancel was requested — the caller must stop promptly.
	/// </summary>
	public bool Report(string? status = null)
	{
		if (Cancelled) return false;
		long now = _creep.ElapsedMilliseconds;
		if (_win == null)
		{
			// Before the delay has passed, nothing is created and the call costs only a clock
			// read.
			if (now < _delayMs) return true;     // still cheap for small runs
			// If the window cannot be built, the operation carries on without progress UI and is
			// never reported as cancelled.
			try { Spawn(); } catch { return true; }
		}
		// Repaints within 50 ms of the last one are skipped unless the count has reached the
		// total, so the final state is always drawn.
		if (now - _lastUiMs < 50 && _done < _total) return !Cancelled;
		_lastUiMs = now;
		try
		{
			if (status != null) _statusText!.Text = status;
			if (_total > 0)
			{
				_bar!.IsIndeterminate = false;
				_bar.Maximum = _total;
				_bar.Value = Math.Min(_done, _total);
				// Overshoot is clamped, so the value stays in 0..100. Example: 7 of 20 gives 35.
				int pct = (int)(100.0 * Math.Min(_done, _total) / _total);
				_countText!.Text = $"{Math.Min(_done, _total)}{UiStrings.dv()}{_total}{UiStrings.dW()}{pct}{UiStrings.dw()}";
			}
			else
			{
				_bar!.IsIndeterminate = true;
				_countText!.Text = _done > 0 ? _done.ToString() : UiStrings.Cb();
			}
			// The caller's thread is blocked in its own loop, so the Cancel click is only
			// processed during this pump.
			Pump();
		}
		catch { }
		return !Cancelled;
	}

	void Spawn()
	{
		_win = new Window
		{
			Title = UiStrings.E(),
			Width = 380,                         // width fixed…
			SizeToContent = SizeToContent.Height,// …height FOLLOWS content
			WindowStyle = WindowStyle.None,
			AllowsTransparency = true,
			Background = System.Windows.Media.Brushes.Transparent,
			ResizeMode = ResizeMode.NoResize,
			ShowInTaskbar = false,
			Topmost = false,                     // Revit owns z-order
			WindowStartupLocation = _owner != nint.Zero ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
			FontFamily = new FontFamily(UiStrings.Co()),
			FontSize = 12.5,
			UseLayoutRounding = true,
		};
		if (_owner != nint.Zero) new WindowInteropHelper(_win).Owner = _owner;

		var outer = new StackPanel { Margin = new Thickness(18, 14, 18, 14) };
		var titleRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
		var icon = Licensing.WindowBranding.LoadImage(UiStrings.DN());            // the favicon is the progress icon
		if (icon != null)
			titleRow.Children.Add(new Image { Source = icon, Width = 20, Height = 20, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
		titleRow.Children.Add(new TextBlock
		{
			Text = _title, FontWeight = FontWeights.SemiBold, FontSize = 13.5,
			Foreground = BetaDialog.Navy, VerticalAlignment = System.Windows.VerticalAlignment.Center,
		});
		outer.Children.Add(titleRow);

		_statusText = new TextBlock { Text = UiStrings.dX(), Foreground = BetaDialog.Muted, Margin = new Thickness(0, 4, 0, 8), TextTrimming = TextTrimming.CharacterEllipsis };
		outer.Children.Add(_statusText);

		// Kept at least 1 so the bar never has an empty range. Report overwrites it once the total
		// is known.
		_bar = new ProgressBar { Height = 8, Minimum = 0, Maximum = Math.Max(_total, 1), Foreground = BetaDialog.Action, Background = BetaDialog.FooterBg, BorderThickness = new Thickness(0) };
		outer.Children.Add(_bar);

		var row = new DockPanel { Margin = new Thickness(0, 10, 0, 0), LastChildFill = false };
		_countText = new TextBlock { Foreground = BetaDialog.Muted, FontSize = 11.5, VerticalAlignment = System.Windows.VerticalAlignment.Center };
		DockPanel.SetDock(_countText, Dock.Left);
		row.Children.Add(_countText);
		// CancelTip is read only here, so changing it after the window is shown has no effect on
		// the button.
		_cancelBtn = BetaDialog.SmallButton(UiStrings.dP(), CancelTip);
		_cancelBtn.Margin = new Thickness(0);
		_cancelBtn.Click += OnCancel;
		DockPanel.SetDock(_cancelBtn, Dock.Right);
		row.Children.Add(_cancelBtn);
		outer.Children.Add(row);

		var card = new Border
		{
			Background = System.Windows.Media.Brushes.White, BorderBrush = BetaDialog.Line,
			BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Margin = new Thickness(10),
			Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 2, Opacity = 0.25, Direction = 270 },
		};
		var dock = new DockPanel();
		var accent = new Border { Background = BetaDialog.Action, Width = 5, CornerRadius = new CornerRadius(6, 0, 0, 6) };
		DockPanel.SetDock(accent, Dock.Left);
		dock.Children.Add(accent);
		dock.Children.Add(outer);
		card.Child = dock;
		_win.Content = card;
		_win.Show();
		// Without this pump, the window would not paint until the caller's next Report.
		Pump();
	}

	void Pump()
	{
		// An empty Background-priority Invoke returns only after the input and render work queued
		// ahead of it has run.
		try { _win?.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, (Action)(() => { })); }
		catch { }
	}

	public void Dispose()
	{
		// Closing is best-effort and can be repeated. Cancelled keeps its value after Dispose.
		try { _win?.Close(); } catch { }
		_win = null;
	}

	void OnCancel(object sender, RoutedEventArgs e)
	{
		Cancelled = true;
		// Disabling the button stops a second click. The next Report returns false.
		_cancelBtn!.IsEnabled = false;
		_statusText!.Text = UiStrings.dx();
	}
}
