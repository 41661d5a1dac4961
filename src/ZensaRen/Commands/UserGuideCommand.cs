/*
 * Opens a bundled PDF user guide in English or Arabic. It asks for the language in a modal dialog,
 * starting from the saved preference. A hint in the dialog updates live to show whether that
 * language's PDF exists in the docs folder beside the assembly. On confirm, the choice is saved
 * and the PDF is handed to the shell to open. A missing file or a failed launch ends in an error
 * toast and a Failed result.
 */
using System;
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZensaRen.Ui;

namespace ZensaRen.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class UserGuideCommand : LicensedCommand
    {
        private const string ToolLabel = "User Guide";
        private const string EnglishLabel = "English";
        private const string ArabicLabel = "العربية";
        private const string EnglishFile = "RALRITIA-User-Guide-EN.pdf";
        private const string ArabicFile = "RALRITIA-User-Guide.pdf";

        protected override Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var revitHwnd = commandData.Application.MainWindowHandle;
            // If the assembly directory is null, this falls back to a relative "docs" path.
            var pluginDir = Path.Combine(
                Path.GetDirectoryName(typeof(UserGuideCommand).Assembly.Location) ?? string.Empty,
                "docs");

            var dialog = new BetaDialog(ToolLabel, "userGuide", "userGuide_hint", ToolLabel, revitHwnd);

            dialog.AddSection("language");
            // The preference holds the label text itself, so any stored value other than the
            // Arabic label, including a missing one, selects English.
            bool arabic = Prefs.Get(ToolLabel, "language", EnglishLabel) == ArabicLabel;

            var englishRb = new System.Windows.Controls.RadioButton
            {
                Content = EnglishLabel,
                GroupName = "language",
                IsChecked = !arabic,
                Margin = new System.Windows.Thickness(0, 0, 28, 0),
                FontWeight = System.Windows.FontWeights.SemiBold
            };
            var arabicRb = new System.Windows.Controls.RadioButton
            {
                Content = ArabicLabel,
                GroupName = "language",
                IsChecked = arabic,
                FontWeight = System.Windows.FontWeights.SemiBold
            };

            var langRow = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new System.Windows.Thickness(0, 4, 0, 4)
            };
            langRow.Children.Add(englishRb);
            langRow.Children.Add(arabicRb);
            dialog.AddElement(langRow);

            // The hint starts empty and is filled by refreshHint.
            var hintMsg = dialog.AddHint(string.Empty);

            // The file's existence is checked again on each radio change rather than cached, so
            // the hint tracks the selected language. Only Checked is handled, since the shared
            // GroupName unchecks the other button.
            Action refreshHint = () =>
            {
                var f = Path.Combine(pluginDir, arabicRb.IsChecked == true ? ArabicFile : EnglishFile);
                bool exists = File.Exists(f);
                hintMsg.Text = exists ? Str.S("pdfFound") : Str.S("pdfMissing");
                hintMsg.Foreground = exists ? BetaDialog.Muted : BetaDialog.Error;
            };

            englishRb.Checked += (_, __) => refreshHint();
            arabicRb.Checked += (_, __) => refreshHint();
            // This first call makes the hint match the restored choice before the dialog appears.
            refreshHint();

            // On cancel, the language choice is not saved.
            if (!dialog.ShowModal()) return Result.Cancelled;
            BetaBusy.Stop();

            bool wantArabic = arabicRb.IsChecked == true;
            // The preference is saved before the existence check, so a choice is remembered even
            // when its PDF is missing.
            Prefs.Set(ToolLabel, "language", wantArabic ? ArabicLabel : EnglishLabel);

            var pdfPath = Path.Combine(pluginDir, wantArabic ? ArabicFile : EnglishFile);

            if (!File.Exists(pdfPath))
            {
                BetaToast.Show(revitHwnd, ToolLabel, Str.S("pdfNotFound"), BetaToast.Kind.Error, new[] { pdfPath });
                return Result.Failed;
            }

            try
            {
                // With UseShellExecute set, the system's associated viewer opens the PDF. A
                // missing association surfaces as an exception, which the catch below turns into a
                // toast.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pdfPath) { UseShellExecute = true });
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                BetaToast.Show(revitHwnd, ToolLabel, Str.S("cantOpen"), BetaToast.Kind.Error, new[] { ex.Message });
                return Result.Failed;
            }
        }
    }
}
