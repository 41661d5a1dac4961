/*
 * Shows a modal Yes/No confirmation and returns the user's choice as a bool. The static Ask builds
 * the window, and the private constructor lays out a navy header, a grey footer with the two
 * buttons, and a scrolling detail box. The isDelete flag switches the palette, gives the
 * affirmative button a flat red template, and moves the Enter key and initial focus to No. The
 * window is owned by the process's main window when one exists.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using ZensaRen;
using Localization;

namespace ZensaRen.Ui
{
    /// <summary>Themed Yes/No confirm window. Deletion confirms default to the safe
    /// "No"; a benign confirm defaults to the affirmative.</summary>
    public class AiConfirmWindow : Window
    {
        /// <param name="instruction">Big header line — what happens next.</param>
        /// <param name="details">Supporting body text (the question to review).</param>
        /// <param name="source">Caption line under the header.</param>
        /// <param name="isDelete">true → red palette + safe default.</param>
        public static bool Ask(string instruction, string details, string source, bool isDelete)
        {
            var win = new AiConfirmWindow(instruction, details, source, isDelete);
            // ShowDialog returns a nullable bool, so closing the window without either button (a
            // null result) also counts as No.
            return win.ShowDialog() == true;
        }

        private AiConfirmWindow(string instruction, string details, string source, bool isDelete)
        {
            Title = UiStrings.CO();
            // Loads the brand icon if its file exists; a missing file leaves the default icon, and
            // window chrome is enabled either way.
            global::Licensing.WindowBranding.ApplyIcon(this); // shared window chrome (title-bar icon)
            Width = 460;
            // The width stays fixed at 460 and only the height follows the content, so long text
            // wraps instead of widening the dialog.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = true;
            FontFamily = new FontFamily(UiStrings.Co());
            FontSize = 12.5;
            Background = Brushes.White;
            UseLayoutRounding = true;

            // Owned by the host process's main window and centred on it.
            IntPtr owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            // A process with no main window reports IntPtr.Zero; the dialog then has no owner and
            // is centred on the screen instead.
            if (owner != IntPtr.Zero)
            {
                // Owner is set through the interop helper because the owner is a raw Win32 handle
                // rather than a WPF Window.
                new WindowInteropHelper(this).Owner = owner;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // Children are docked top, then bottom, and the body is added last so that it fills
            // the space left between header and footer.
            DockPanel root = new DockPanel();

            // ---------- Navy header: brand image + bold title + caption --------
            Border header = new Border
            {
                Background = BetaDialog.Navy,
                Padding = new Thickness(16, 12, 16, 12)
            };
            StackPanel headerStack = new StackPanel();
            headerStack.Children.Add(new TextBlock
            {
                Text = instruction,
                Foreground = Brushes.White,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            // The caption line is added only for a non-empty source, so a null or empty source
            // leaves just the bold title.
            if (!string.IsNullOrEmpty(source))
            {
                headerStack.Children.Add(new TextBlock
                {
                    Text = source,
                    Foreground = new SolidColorBrush(Color.FromArgb(0xD9, 0xFF, 0xFF, 0xFF)),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap
                });
            }
            // The brand image is docked to the left of the text stack when its file is found;
            // otherwise the header holds the stack alone.
            header.Child = global::Licensing.WindowBranding.WrapWithIcon(headerStack); // image to the LEFT of the title + text
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            // ---------- Grey footer bar: right-aligned actions (No • Yes) ------
            Border actionBar = new Border
            {
                Background = BetaDialog.FooterBg,
                BorderBrush = BetaDialog.Line,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(16, 10, 16, 10)
            };
            StackPanel actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            // No • Yes — Yes rightmost (the affirmative).
            Button no = BetaDialog.CreateButton(UiStrings.Dh(), false, null);
            // IsCancel lets Esc close the dialog as No even when No is not the default button.
            no.IsCancel = true; // Esc = No / safe
            no.Click += (s, e) => { DialogResult = false; };
            // Only a delete confirm gets the flat red template; otherwise the shared dialog button
            // factory builds the affirmative button.
            Button yes = isDelete ? DangerButton(UiStrings.Di()) : BetaDialog.CreateButton(UiStrings.DI(), true, null);
            yes.Click += (s, e) => { DialogResult = true; };
            // Exactly one button becomes the default, so Enter answers No for a delete and Yes for
            // any other confirm.
            if (isDelete)
            {
                no.IsDefault = true; // destructive → Enter = No
            }
            else
            {
                yes.IsDefault = true; // benign confirm → Enter = affirmative
            }
            // No is added first and Yes second, so in this right-aligned row Yes ends up
            // rightmost.
            actions.Children.Add(no);
            actions.Children.Add(yes);
            actionBar.Child = actions;
            DockPanel.SetDock(actionBar, Dock.Bottom);
            root.Children.Add(actionBar);

            // ---------- Body: the detail box (tinted only when destructive) ----
            StackPanel body = new StackPanel { Margin = new Thickness(16, 14, 16, 14) };
            Border detailBox = new Border
            {
                Background = isDelete ? BetaDialog.CreateBrush(UiStrings.DJ()) : BetaDialog.CreateBrush(UiStrings.Da()),
                BorderBrush = isDelete ? BetaDialog.CreateBrush(UiStrings.Dj()) : BetaDialog.Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12, 10, 12, 10)
            };
            // The detail text grows with the window up to 320 pixels and only then shows a
            // vertical scroll bar.
            ScrollViewer detailScroll = new ScrollViewer
            {
                MaxHeight = 320, // grow before any scroll
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = new TextBlock
                {
                    Text = details,
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 19,
                    Foreground = isDelete ? BetaDialog.Error : Brushes.Black
                }
            };
            detailBox.Child = detailScroll;
            body.Children.Add(detailBox);
            // A smaller muted note sits under the detail box, separated by a 10-pixel top margin.
            body.Children.Add(new TextBlock
            {
                Text = UiStrings.DK(),
                Foreground = BetaDialog.Muted,
                FontSize = 11.5,
                Margin = new Thickness(0, 10, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
            root.Children.Add(body);

            Content = root;
            // Focus is set on Loaded, once the window exists, and goes to the same button that
            // holds IsDefault in each case.
            Loaded += (s, e) =>
            {
                // Take the keyboard focus so Enter/Space hits the default button.
                Activate();
                (isDelete ? no : yes).Focus();
            };
        }

        /// <summary>Flat red destructive button (no gradient).</summary>
        private static Button DangerButton(string text)
        {
            // Minimal flat control: red background, no shadow.
            ControlTemplate template = new ControlTemplate(typeof(Button));
            // The Border is given a name so that the hover trigger below can target it by
            // TargetName; the two names come from the same string call.
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border), UiStrings.Dk());
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
            border.SetValue(Border.BackgroundProperty, BetaDialog.Error);
            border.SetValue(Border.BorderBrushProperty, BetaDialog.Error);
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(Border.PaddingProperty, new Thickness(18, 5, 18, 5));
            // The ContentPresenter inherits the button's white, semibold font, so the label text
            // needs no setters of its own.
            FrameworkElementFactory cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            border.AppendChild(cp);
            template.VisualTree = border;

            // Different flat solid on hover, still no gradient.
            Trigger hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            // When the mouse is over the button, this setter changes only the named Border's
            // background, and the red border brush stays as it is.
            hover.Setters.Add(new Setter(Border.BackgroundProperty, BetaDialog.CreateBrush(UiStrings.DL()), UiStrings.Dk()));
            template.Triggers.Add(hover);

            Button b = new Button
            {
                Content = text,
                Template = template,
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(8, 0, 0, 0),
                MinWidth = 84,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            return b;
        }
    }
}
