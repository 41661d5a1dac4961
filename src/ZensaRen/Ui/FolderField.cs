using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using ZensaRen.Infrastructure;
using Localization;

namespace ZensaRen.Ui
{
    /// <summary>Folder picker: remembers the last folder and prefills from the last run on open.</summary>
    public class FolderField : Field
    {
        readonly TextBox _box;
        public TextBox Box => _box;
        public event Action<string> Changed;

        public FolderField(string label, string prefsKey, string prefsName)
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
                // Owner resolved at click time (the window is shown by then) so the dialog parents correctly.
                IntPtr owner = IntPtr.Zero;
                Window host = null;
                try
                {
                    host = Window.GetWindow(button);
                    // Failures while finding the window or its handle are swallowed, and the
                    // picker then gets a null host and a zero owner.
                    if (host != null) owner = new WindowInteropHelper(host).Handle;
                }
                catch { }
                var path = FolderPicker.PickShowingCad(host, owner, UiStrings.aCg(), _box.Text);
                // A null or empty result leaves the text, the saved value and listeners unchanged.
                if (string.IsNullOrEmpty(path)) return;
                _box.Text = path;
                if (PrefsName != null) Prefs.Set(PrefsKey, PrefsName, path);
                // Marks the field as passing right after a pick instead of re-running the
                // validator.
                Pass();
                Changed?.Invoke(path);
            };
            row.Children.Add(_box);
            Grid.SetColumn(button, 1);
            row.Children.Add(button);
            // A remembered folder that has since been removed fails here even though the box still
            // shows it.
            Validator = () => Directory.Exists(_box.Text) ? Pass() : Fail(UiStrings.Qg()); // only an existing folder passes
            if (TestHooks.Active) TestHooks.TextBoxValues[_box] = this;
            Finish(row);
        }

        public string Path => _box.Text;
        /// <summary>Raises Changed with the current text when it names an existing folder (prefill from the last run).</summary>
        public void RaiseInitial() { if (Directory.Exists(_box.Text)) Changed?.Invoke(_box.Text); }
    }
}
