using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Licensing
{
    /// <summary>Shared window chrome: every app window gets the brand image as its
    /// title-bar icon, and <c>WrapWithIcon(UIElement)</c> puts it next to a window's header text.</summary>
    internal static class WindowBranding
    {
        // Folder beside the assembly that holds the brand images.
        private static readonly string Dir = Path.Combine(
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), Localization.Strings.bv());

        /// <summary>
        /// Returns null when the file is missing or anything fails while loading, and callers then
        /// just leave the image out.
        /// </summary>
        public static BitmapImage LoadImage(string stem)
        {
            try
            {
                string file = Path.Combine(Dir, stem + Localization.Strings.bW());
                if (!File.Exists(file)) return null;
                BitmapImage img = new BitmapImage();
                img.BeginInit();
                img.UriSource = new Uri(file);
                img.CacheOption = BitmapCacheOption.OnLoad; // release the file handle right away
                img.EndInit();
                // Freezing makes the bitmap read-only and usable from any thread.
                img.Freeze();
                return img;
            }
            catch { return null; }
        }

        /// <summary>Gives a window the brand image as its title-bar icon.</summary>
        public static void ApplyIcon(Window w)
        {
            BitmapImage icon = LoadImage(Localization.Strings.Dl());
            if (icon != null) w.Icon = icon;
            // Runs whether or not an icon was found.
            WindowChromeHelper.EnableChrome(w);
        }

        /// <summary>Brand image docked on the LEFT, with the header content to its right.</summary>
        public static UIElement WrapWithIcon(UIElement header)
        {
            DockPanel g = new DockPanel();
            BitmapImage marble = LoadImage(Localization.Strings.DM());
            if (marble != null)
            {
                // The negative top and bottom margins of 6 let the 48-px image reach into the
                // header padding, so it does not add height.
                Image strip = new Image
                {
                    Source = marble,
                    Width = 48,
                    Height = 48,
                    Margin = new Thickness(0, -6, 12, -6),
                    VerticalAlignment = VerticalAlignment.Center
                };
                DockPanel.SetDock(strip, Dock.Left);
                g.Children.Add(strip);
            }
            // Added last, so the header fills the space to the right of the image, or the whole
            // panel when there is no image.
            g.Children.Add(header);
            return g;
        }
    }
}
