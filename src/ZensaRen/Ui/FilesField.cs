/*
 * A multi-file picker: a read-only text box next to a browse button. On a confirmed pick, Paths is
 * replaced with the dialog's files, and the first file's folder is remembered in prefs when a
 * prefs name is given. The box then shows a summary, and Changed is raised with the Paths list
 * itself. Validation depends on Paths alone, so the remembered folder only sets where the dialog
 * opens.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ZensaRen.Infrastructure;
using Localization;
using System;

namespace ZensaRen.Ui
{
    /// <summary>Multi-file picker: remembers the last folder; shows the file count after picking.
    /// True multi-select <see cref="OpenFileDialog"/>.</summary>
    public class FilesField : Field
    {
        readonly TextBox _box;
        public TextBox Box => _box;
        public List<string> Paths { get; } = new List<string>();
        public event Action<List<string>> Changed;

        public FilesField(string label, string filter, string prefsKey, string prefsName)
            : base(label, prefsKey, prefsName)
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _box = new TextBox { Padding = new Thickness(6, 4, 6, 4), BorderBrush = BetaDialog.FieldLine, IsReadOnly = true };
            var button = new Button { Content = UiStrings.ir(), Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(10, 2, 10, 2) };
            // The lambda captures this local and updates it after each pick, so later opens start
            // in the last-used folder even without a prefs name.
            var folder = prefsName != null ? Prefs.Get(prefsKey, prefsName, UiStrings.Cb()) : UiStrings.Cb();
            button.Click += (_, _) =>
            {
                var dlg = new OpenFileDialog { Filter = filter, Multiselect = true };
                // Any exception while checking a stored folder is swallowed, leaving the dialog at
                // its default starting location.
                try { if (Directory.Exists(folder)) dlg.InitialDirectory = folder; }
                catch { }
                if (dlg.ShowDialog() == true)
                {
                    // Clearing first makes a new pick replace the earlier selection instead of
                    // adding to it. Cancelling leaves the earlier selection untouched.
                    Paths.Clear();
                    Paths.AddRange(dlg.FileNames);
                    folder = Path.GetDirectoryName(dlg.FileNames[0]);
                    if (PrefsName != null) Prefs.Set(PrefsKey, PrefsName, folder);
                    // One file shows its full path. Three files show "3", then the UiStrings.aCG()
                    // text, then the folder.
                    _box.Text = Paths.Count == 1 ? Paths[0] : Paths.Count + UiStrings.aCG() + folder;
                    // Handlers receive the live Paths list rather than a copy, so a kept reference
                    // changes on the next pick.
                    Changed?.Invoke(Paths);
                }
            };
            row.Children.Add(_box);
            Grid.SetColumn(button, 1);
            row.Children.Add(button);
            // Empty is "not chosen" — never re-armed from a remembered value.
            Validator = () => Paths.Count > 0 ? Pass() : Fail(UiStrings.aCf());
            if (TestHooks.Active) TestHooks.TextBoxValues[_box] = this;
            Finish(row);
        }
    }
}
