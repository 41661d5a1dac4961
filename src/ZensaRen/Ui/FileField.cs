using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ZensaRen.Infrastructure;
using Localization;
using System;
using System.IO;

namespace ZensaRen.Ui
{
    /// <summary>A single-file picker field. With a prefs name, the last value is restored on open.
    /// The file must exist for the field to pass.</summary>
    public class FileField : Field
    {
        readonly TextBox _box;
        public TextBox Box => _box;
        public event Action<string> Changed;

        public FileField(string label, string filter, string prefsKey, string prefsName)
            : base(label, prefsKey, prefsName)
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _box = new TextBox { Padding = new Thickness(6, 4, 6, 4), BorderBrush = BetaDialog.FieldLine, IsReadOnly = true };
            _box.Text = prefsName != null ? Prefs.Get(prefsKey, prefsName, UiStrings.Cb()) : UiStrings.Cb();
            var button = new Button { Content = UiStrings.ir(), Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(10, 2, 10, 2) };
            button.Click += (_, _) =>
            {
                var dlg = new OpenFileDialog { Filter = filter };
                // Start in the folder of the current file only when that file still exists. Any
                // path error is swallowed, so the dialog opens at its default location.
                try { if (File.Exists(_box.Text)) dlg.InitialDirectory = System.IO.Path.GetDirectoryName(_box.Text); }
                catch { }
                // On cancel nothing changes and Changed is not raised.
                if (dlg.ShowDialog() == true)
                {
                    _box.Text = dlg.FileName;
                    // The value is saved before Changed fires, so it is remembered even if a
                    // handler throws.
                    if (PrefsName != null) Prefs.Set(PrefsKey, PrefsName, dlg.FileName);
                    Changed?.Invoke(dlg.FileName);
                }
            };
            row.Children.Add(_box);
            Grid.SetColumn(button, 1);
            row.Children.Add(button);
            // The box is read-only, so its text comes only from prefs or the dialog. A remembered
            // path whose file has since gone fails here.
            Validator = () => File.Exists(_box.Text) ? Pass() : Fail(UiStrings.aCF()); // empty = not chosen
            if (TestHooks.Active) TestHooks.TextBoxValues[_box] = this;
            Finish(row);
        }

        public string Path => _box.Text;
        /// <summary>Raises Changed with the current text when it names an existing file (prefill from the last run).</summary>
        public void RaiseInitial() { if (File.Exists(_box.Text)) Changed?.Invoke(_box.Text); }
    }
}
