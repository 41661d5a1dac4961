using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using ZensaRen.Infrastructure;
using Localization;

namespace ZensaRen.Ui;

/// <summary>A small non-blocking toast, anchored near the bottom-right of Revit's window, for green/amber/red result summaries. Success toasts fade after a few seconds (hover pauses them); amber/red stay until dismissed with ✕. Rendered as a native WPF Window owned by Revit's window; per-kind accent; click-to-expand details list.</summary>
public class BetaToast : Window
{
	public enum Kind { Success, Warning, Error }

	static readonly Brush SuccessAccent = Frozen(UiStrings.Ed());             // accent palette
	static readonly Brush WarningAccent = Frozen(UiStrings.EE());
	static readonly TimeSpan Life = TimeSpan.FromSeconds(4);

	static BetaToast? _current;

	/// <summary>The exact text of the most recent toast — exposed so the automated tests can ASSERT the message
	/// reached a toast.</summary>
	public static string? Last;

	/// <summary>Show a toast — replacing any existing one — anchored above the host window.</summary>
	public static void Show(nint ownerHandle, string title, string summary, Kind kind = Kind.Success, IEnumerable<string>? details = null)
	{
		// Record the EXACT text; the test host probes it instead of painting.
		Last = summary + (details != null && details.Any() ? UiStrings.bV() + string.Join(UiStrings.bV(), details) : UiStrings.Cb());
		// In test mode no window is created, but Last is already recorded above.
		if (TestHooks.Active) { TestHooks.Toast(kind.ToString(), title, summary, details); return; }
		try
		{
			// Only one toast exists at a time. The old one is closed before the new one replaces
			// _current.
			if (_current is { IsLoaded: true }) _current.Close();
			_current = new BetaToast(ownerHandle, title, summary, kind, details?.ToList() ?? new());
			_current.Show();   // modeless and NON-activating (no focus steal)
		}
		catch
		{
			// Fallback: never let the toast break the operation result reporting.
			Autodesk.Revit.UI.TaskDialog.Show(title, summary + (details is not null ? UiStrings.dY() + string.Join(UiStrings.bV(), details) : UiStrings.Cb()));
		}
	}

	/// <summary>Whole-list variant: builds the details block from the problems (capped at 30, "+N more") and an optional info section, then picks Warning accent if there were problems else Success.</summary>
	public static void Report(nint ownerHandle, string title, string summary, ICollection<string> problems, string problemsHeader = "Skipped", ICollection<string>? info = null)
	{
		bool hasProblems = problems is { Count: > 0 };
		bool hasInfo = info is { Count: > 0 };
		// With neither problems nor info, the toast is a plain success with no details list.
		if (!hasProblems && !hasInfo) { Show(ownerHandle, title, summary, Kind.Success); return; }

		var details = new List<string>();
		if (hasProblems)
		{
			details.Add(problemsHeader + UiStrings.dy() + problems.Count);
			// Only the first 30 problems are listed. Example: 45 problems give the count line, 30
			// entries, and an overflow line carrying 15.
			details.AddRange(problems.Take(30).Select(p => UiStrings.Qh() + p));
			if (problems.Count > 30) details.Add(UiStrings.dZ() + (problems.Count - 30) + UiStrings.dz());
		}
		if (hasInfo)
		{
			details.Add(UiStrings.EA());
			details.AddRange(info!.Select(p => UiStrings.Qh() + p));
		}
		// Info alone keeps Success, so that toast still fades by itself. Only problems make it
		// amber and persistent.
		Show(ownerHandle, title, summary, hasProblems ? Kind.Warning : Kind.Success, details);
	}

	// ───────────────────────────────────────────────────────────────── instance

	readonly DispatcherTimer _timer;
	readonly nint _ownerHandle;
	bool _fadingOut;

	BetaToast(nint ownerHandle, string title, string summary, Kind kind, List<string> details)
	{
		_ownerHandle = ownerHandle;
		Title = UiStrings.E();
		Width = 340;
		SizeToContent = SizeToContent.Height;
		WindowStyle = WindowStyle.None;
		AllowsTransparency = true;
		Background = Brushes.Transparent;
		ResizeMode = ResizeMode.NoResize;
		ShowInTaskbar = false;
		ShowActivated = false;               // don't steal focus from the model while the user keeps working
		FontFamily = new FontFamily(UiStrings.Co());
		FontSize = 12.5;
		UseLayoutRounding = true;
		// The window starts invisible so it never flashes at its default position. The Loaded
		// handler positions it and then fades it in.
		Opacity = 0;

		if (ownerHandle != nint.Zero)
			new WindowInteropHelper(this).Owner = ownerHandle;   // stays with the Revit process so it dies with Revit

		var accent = kind == Kind.Success ? SuccessAccent
			: kind == Kind.Warning ? WarningAccent : BetaDialog.Error;
		string glyph = kind == Kind.Success ? UiStrings.Eb() : kind == Kind.Warning ? UiStrings.EB() : UiStrings.Ea();

		// ── card: white panel + accent stripe on the left + title / optional expandable details
		var card = new Border
		{
			Background = Brushes.White, BorderBrush = BetaDialog.Line, BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(6), Margin = new Thickness(10),
			Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 2, Opacity = 0.25, Direction = 270 },
		};
		var dock = new DockPanel();
		card.Child = dock;

		var stripe = new Border { Background = accent, Width = 5, CornerRadius = new CornerRadius(6, 0, 0, 6) };
		DockPanel.SetDock(stripe, Dock.Left);
		dock.Children.Add(stripe);

		var content = new StackPanel { Margin = new Thickness(12, 10, 10, 12) };
		dock.Children.Add(content);

		var header = new DockPanel();
		var glyphBlock = new TextBlock
		{
			Text = glyph, FontFamily = new FontFamily(UiStrings.EC()), FontSize = 14,
			Foreground = accent, VerticalAlignment = System.Windows.VerticalAlignment.Center,
			Margin = new Thickness(0, 0, 8, 0),
		};
		DockPanel.SetDock(glyphBlock, Dock.Left);
		header.Children.Add(glyphBlock);

		// ✕ close control docked right (added BEFORE the title so the title's Stretch fill works).
		var closeBtn = new TextBlock
		{
			Text = UiStrings.Ec(), FontFamily = new FontFamily(UiStrings.EC()), FontSize = 10,
			Foreground = BetaDialog.Muted, Cursor = Cursors.Hand,
			Padding = new Thickness(6, 4, 2, 4), VerticalAlignment = System.Windows.VerticalAlignment.Center,
			ToolTip = UiStrings.Cy(),
		};
		closeBtn.MouseLeftButtonUp += (_, _) => FadeAndClose();
		DockPanel.SetDock(closeBtn, Dock.Right);
		header.Children.Add(closeBtn);

		header.Children.Add(new TextBlock
		{
			Text = title, FontWeight = FontWeights.SemiBold, FontSize = 13.5,
			Foreground = BetaDialog.Navy, VerticalAlignment = System.Windows.VerticalAlignment.Center,
			TextTrimming = TextTrimming.CharacterEllipsis,
		});
		content.Children.Add(header);

		content.Children.Add(new TextBlock
		{
			Text = summary, TextWrapping = TextWrapping.Wrap,
			Foreground = Brushes.Black, Margin = new Thickness(22, 4, 0, 0), LineHeight = 18,
		});

		// Details: a collapsed read-only list, expanded/collapsed by a link below the summary.
		if (details.Count > 0)
		{
			string all = string.Join(Environment.NewLine, details);
			var list = new TextBox
			{
				Text = all, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
				BorderThickness = new Thickness(0), Background = BetaDialog.FooterBg,
				Foreground = BetaDialog.Muted, FontSize = 11.5, Padding = new Thickness(6),
				MaxHeight = 180,                 // scrolls beyond 180px
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(22, 6, 0, 0),
				Visibility = Visibility.Collapsed,
			};

			var toggle = new TextBlock
			{
				Text = UiStrings.ED(), Foreground = BetaDialog.Action, Cursor = Cursors.Hand,
				Margin = new Thickness(22, 6, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
			};
			toggle.MouseLeftButtonUp += (_, _) =>
			{
				bool show = list.Visibility != Visibility.Visible;
				list.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
				toggle.Text = show ? UiStrings.QI() : UiStrings.ED();
				// Expanding or collapsing stops the countdown. For success toasts, leaving the
				// card with the mouse starts it again.
				_timer.Stop();
				// Queued at Loaded priority so the new height has been measured before
				// re-anchoring.
				Dispatcher.BeginInvoke(new Action(Reposition), DispatcherPriority.Loaded);
			};
			content.Children.Add(toggle);
			content.Children.Add(list);
		}

		Content = card;

		// Only passive (success) toasts auto-fade after 4 s, and hovering pauses them; amber/red stay until ✕ is
		// clicked. Clicking the card itself does not dismiss it.
		_timer = new DispatcherTimer { Interval = Life };
		_timer.Tick += (_, _) => FadeAndClose();
		// On leave, the timer is stopped and started, which restarts the full 4 s rather than
		// resuming.
		if (kind == Kind.Success) { MouseEnter += (_, _) => _timer.Stop(); MouseLeave += (_, _) => { _timer.Stop(); _timer.Start(); }; }
		Loaded += (_, _) =>
		{
			Reposition();
			BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
			// Warning and error toasts never start the timer, so only ✕ closes them.
			if (kind == Kind.Success) _timer.Start();   // only passive results auto-fade (4 s)
		};
		// Height follows content, so every size change re-anchors the bottom edge and the card
		// grows upward.
		SizeChanged += (_, _) => Reposition();
		// Cleared only if this is still the current toast, so closing a replaced toast does not
		// forget its successor.
		Closed += (_, _) => { _timer.Stop(); if (ReferenceEquals(_current, this)) _current = null; };
	}

	void FadeAndClose()
	{
		// Guards against the ✕ click and the timer tick both starting a fade and a second Close.
		if (_fadingOut) return;
		_fadingOut = true;
		_timer.Stop();
		// Starts from the current opacity, so dismissing during the fade-in does not jump back to
		// fully visible.
		var fade = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(250));
		fade.Completed += (_, _) => Close();
		BeginAnimation(OpacityProperty, fade);
	}

	// ─────────────────────────────────────────────────────────── placement

	void Reposition()
	{
		// SizeToContent=Height keeps the width fixed at 340 but lets the height vary; anchor the toast's BOTTOM-RIGHT
		// corner 16 px left of and 34 px above the owner window's bottom-right corner, so it grows upward.
		// The owner's device pixels are converted to DIPs first.
		Matrix m = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
		double devX, devY;
		// A minimized owner, or a failed rect lookup, uses the work-area corner instead.
		if (_ownerHandle != nint.Zero && GetWindowRect(_ownerHandle, out NativeRect r) && !IsIconic(_ownerHandle))
		{
			// X and Y are the RECT's right and bottom in device pixels, converted here to DIPs.
			// Example at 150% scaling: (1920, 1080) becomes (1280, 720), giving an anchor of
			// (1264, 686).
			Point bl = m.Transform(new Point(r.X, r.Y));
			devX = bl.X - 16;
			devY = bl.Y - 34;
		}
		else
		{
			// Host window unavailable/minimized: fall back to the screen corner (still work-area aware).
			devX = SystemParameters.WorkArea.Right - 8;
			devY = SystemParameters.WorkArea.Bottom - 8;
		}
		// Subtracting the actual size puts the card's bottom-right corner on the anchor. With
		// width 340, Left = 1264 − 340 = 924.
		Left = devX - ActualWidth;
		Top = devY - ActualHeight;
	}

	[DllImport("user32.dll")] static extern bool GetWindowRect(nint hWnd, out NativeRect rect);
	[DllImport("user32.dll")] static extern bool IsIconic(nint hWnd);
	/// <summary>
	/// The field order follows the Win32 RECT layout of left, top, right, bottom.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)] struct NativeRect { public int Left, Top, X, Y; }

	static Brush Frozen(string hex)
	{
		var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
		// Frozen brushes are immutable and can be shared by every toast from these static fields.
		b.Freeze();
		return b;
	}
}
