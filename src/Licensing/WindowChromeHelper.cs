/*
 * Gives a window a custom frame through WindowChrome, then on load looks for a wide,
 * caption-colored border to act as the draggable caption. If one is found, the caption height
 * tracks that border, its controls stay clickable and a close button is overlaid on it. If none is
 * found, the chrome is removed again. Escape closes the window unless a cancel button exists.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
namespace Licensing;

/// <summary>Kendi başlık çubuğu: sürükle-taşı, çift tıkla maksimize, kapat.</summary>
internal static class WindowChromeHelper
{
    /// <summary>
    /// Parsed once from a localized string; the border brush and the caption search both use this
    /// exact color.
    /// </summary>
    private static readonly Color CaptionColor = (Color)ColorConverter.ConvertFromString(Localization.Strings.dQ());

    public static void EnableChrome(Window window)
    {
	    if (window.WindowStyle == WindowStyle.None)
	    {
		    return;
	    }
	    bool canResize = window.ResizeMode == ResizeMode.CanResize || window.ResizeMode == ResizeMode.CanResizeWithGrip;
	    WindowChrome windowChrome = new WindowChrome
	    {
		    CaptionHeight = 56.0,
		    ResizeBorderThickness = (canResize ? new Thickness(6.0) : new Thickness(0.0)),
		    GlassFrameThickness = new Thickness(0.0, 0.0, 0.0, 1.0),
		    CornerRadius = new CornerRadius(0.0),
		    UseAeroCaptionButtons = false
	    };
	    WindowChrome.SetWindowChrome(window, windowChrome);
	    window.BorderBrush = new SolidColorBrush(CaptionColor);
	    window.BorderThickness = new Thickness(1.0);
	    window.Loaded += delegate
	    {
		    Border border = FindCaptionBorder(window);
		    if (border == null)
		    {
			    // Without a caption border the chrome is taken off and the window goes back to its
			    // normal frame.
			    WindowChrome.SetWindowChrome(window, null);
			    window.BorderThickness = new Thickness(0.0);
		    }
		    else
		    {
			    // The 56 set above only holds until load; from here the caption height matches the
			    // border and follows its size changes.
			    windowChrome.CaptionHeight = border.ActualHeight;
			    border.SizeChanged += delegate
			    {
				    windowChrome.CaptionHeight = border.ActualHeight;
			    };
			    // Inside the caption area the chrome treats clicks as dragging, so controls there
			    // must be marked hit-test visible to receive input.
			    foreach (DependencyObject item in EnumerateVisuals(border))
			    {
				    if (item is Control || item is Hyperlink)
				    {
					    WindowChrome.SetIsHitTestVisibleInChrome(item as IInputElement, true);
				    }
			    }
			    AddCloseButton(window, border);
		    }
	    };
	    window.KeyDown += delegate(object _, KeyEventArgs e)
	    {
		    if (e.Key == Key.Escape && !e.Handled)
		    {
			    using IEnumerator<DependencyObject> enumerator2 = EnumerateVisuals(window).GetEnumerator();
			    while (enumerator2.MoveNext())
			    {
				    // Any button with IsCancel anywhere in the tree makes this handler return
				    // without closing the window or handling the key.
				    if (!(enumerator2.Current is Button button) || !button.IsCancel)
				    {
					    continue;
				    }
				    return;
			    }
			    e.Handled = true;
			    window.Close();
		    }
	    };
    }

    /// <summary>
    /// Wraps the border's child in a grid with a close button overlaid at the top right; a border
    /// without a child is left alone.
    /// </summary>
    private static void AddCloseButton(Window window, Border border)
    {
	    UIElement child = border.Child;
	    if (child == null)
	    {
		    return;
	    }
	    // The child must be detached first because a WPF element can only have one parent.
	    border.Child = null;
	    Grid grid = new Grid();
	    if (child is FrameworkElement frameworkElement)
	    {
		    frameworkElement.Margin = new Thickness(frameworkElement.Margin.Left, frameworkElement.Margin.Top, frameworkElement.Margin.Right + 34.0, frameworkElement.Margin.Bottom);
	    }
	    grid.Children.Add(child);
	    ControlTemplate controlTemplate = new ControlTemplate(typeof(Button));
	    FrameworkElementFactory frameworkElementFactory = new FrameworkElementFactory(typeof(Border), Localization.Strings.Dk());
	    frameworkElementFactory.SetValue(Border.BackgroundProperty, Brushes.Transparent);
	    FrameworkElementFactory frameworkElementFactory2 = new FrameworkElementFactory(typeof(ContentPresenter));
	    frameworkElementFactory2.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
	    frameworkElementFactory2.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
	    frameworkElementFactory.AppendChild(frameworkElementFactory2);
	    controlTemplate.VisualTree = frameworkElementFactory;
	    Trigger trigger = new Trigger
	    {
		    Property = UIElement.IsMouseOverProperty,
		    Value = true
	    };
	    // The setter targets the template border by the same localized name given to it above, so
	    // hovering recolors that border.
	    trigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(196, 43, 28)), Localization.Strings.Dk()));
	    controlTemplate.Triggers.Add(trigger);
	    // The negative top and right margins built from this padding push the button out to the
	    // border's outer corner.
	    Thickness padding = border.Padding;
	    Button button = new Button
	    {
		    Content = Localization.Strings.Eh(),
		    Template = controlTemplate,
		    Foreground = Brushes.White,
		    FontSize = 14.0,
		    Width = 46.0,
		    Height = 32.0,
		    HorizontalAlignment = HorizontalAlignment.Right,
		    VerticalAlignment = VerticalAlignment.Top,
		    Margin = new Thickness(0.0, 0.0 - padding.Top, 0.0 - padding.Right, 0.0),
		    Cursor = Cursors.Hand,
		    Focusable = false,
		    ToolTip = Localization.Strings.Cy()
	    };
	    button.Click += delegate
	    {
		    window.Close();
	    };
	    WindowChrome.SetIsHitTestVisibleInChrome(button, true);
	    grid.Children.Add(button);
	    border.Child = grid;
    }

    /// <summary>
    /// Returns the first border in breadth-first order whose solid background equals the caption
    /// color and whose width exceeds 80% of the window's, e.g. over 800 for 1000.
    /// </summary>
    private static Border FindCaptionBorder(Window window)
    {
	    foreach (DependencyObject item in EnumerateVisuals(window))
	    {
		    if (item is Border border && border.Background is SolidColorBrush solidColorBrush && !(solidColorBrush.Color != CaptionColor) && !(border.ActualWidth <= window.ActualWidth * 0.8))
		    {
			    return border;
		    }
	    }
	    return null;
    }

    /// <summary>
    /// Yields the descendants of root breadth-first, excluding root; the walk is lazy, so stopping
    /// early skips the rest.
    /// </summary>
    private static IEnumerable<DependencyObject> EnumerateVisuals(DependencyObject root)
    {
	    Queue<DependencyObject> queue = new Queue<DependencyObject>();
	    queue.Enqueue(root);
	    while (queue.Count > 0)
	    {
		    DependencyObject dependencyObject = queue.Dequeue();
		    if (dependencyObject != root)
		    {
			    yield return dependencyObject;
		    }
		    int childrenCount = ((dependencyObject is Visual) ? VisualTreeHelper.GetChildrenCount(dependencyObject) : 0);
		    for (int num = 0; num < childrenCount; num++)
		    {
			    queue.Enqueue(VisualTreeHelper.GetChild(dependencyObject, num));
		    }
	    }
    }
}
