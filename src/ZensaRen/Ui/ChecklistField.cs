/*
 * Builds a bordered, scrolling list of checkboxes, each paired with a caller-supplied tag object,
 * with a "Select all" box below it. Add appends a row both to the visible stack and to _items.
 * Filter collapses rows and the select-all box acts on the rows that remain visible. Clicking a
 * row or the select-all box raises Changed, and CheckedTags reads back the chosen tags. Clear
 * resets both collections and re-enables select-all after AddEmptyNote has disabled it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ZensaRen.Infrastructure;
using Localization;

namespace ZensaRen.Ui
{
    /// <summary>Scrollable check-list with a "Select all" box and text filtering.</summary>
    public class ChecklistField : Field
    {
        readonly CheckBox _selectAll;
        public event Action Changed;
        readonly StackPanel _stack = new StackPanel();
        /// <summary>
        /// Holds rows in insertion order with their tags. Empty-state notes go into _stack but not
        /// here, so filtering, select-all and CheckedTags never touch them.
        /// </summary>
        readonly List<KeyValuePair<CheckBox, object>> _items = new List<KeyValuePair<CheckBox, object>>();

        public ChecklistField(string label, double height) : base(label, null, null)
        {
            var root = new StackPanel();
            var border = new Border
            {
                BorderBrush = BetaDialog.FieldLine, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3),
                Height = height,
                Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _stack,
                                           Padding = new Thickness(6, 4, 6, 4) }
            };
            _selectAll = new CheckBox { Content = UiStrings.QH(), Margin = new Thickness(0, 5, 0, 0) };
            // Only enabled, visible rows follow the select-all box. For example, after filtering 5
            // rows down to 2, clicking it changes just those 2, and collapsed or disabled rows
            // keep their state.
            _selectAll.Click += (_, _) =>
            {
                foreach (var kv in _items)
                    if (kv.Key.IsEnabled && kv.Key.Visibility == Visibility.Visible)
                        kv.Key.IsChecked = _selectAll.IsChecked == true;
                Changed?.Invoke();
            };
            root.Children.Add(border);
            root.Children.Add(_selectAll);
            Finish(root);
        }

        /// <summary>Fails while the field is enabled and nothing is checked.</summary>
        public void RequireOne(string message) { Validator = () => !Root.IsEnabled || CheckedTags().Count > 0 ? Pass() : Fail(message); }

        /// <summary>Empties the list.</summary>
        public void Clear()
        {
            _stack.Children.Clear();
            _items.Clear();
            _selectAll.IsEnabled = true;
            _selectAll.IsChecked = false;
            Pass();
        }
        /// <summary>One row: checkbox whose whole line is clickable (detail text in grey).</summary>
        public void Add(string text, object tag, string detail = null, bool isChecked = false, bool enabled = true)
        {
            var tb = new TextBlock { TextWrapping = TextWrapping.Wrap };
            tb.Inlines.Add(new Run(text));
            if (!string.IsNullOrEmpty(detail)) tb.Inlines.Add(new Run(UiStrings.Jn() + detail) { Foreground = BetaDialog.Muted, FontSize = 11.5 });
            // A disabled row starts unchecked even when isChecked is true, and select-all skips
            // it, so its tag is never returned by CheckedTags.
            var cb = new CheckBox { Content = tb, Margin = new Thickness(0, 2, 0, 2), IsChecked = enabled && isChecked, IsEnabled = enabled };
            cb.Click += (_, _) => Changed?.Invoke();
            _stack.Children.Add(cb);
            _items.Add(new KeyValuePair<CheckBox, object>(cb, tag));
        }
        /// <summary>In-context empty state; disables "Select all".</summary>
        public void AddEmptyNote(string text)
        {
            _stack.Children.Add(new TextBlock { Text = text, Foreground = BetaDialog.Muted, FontStyle = FontStyles.Italic, Margin = new Thickness(0, 2, 0, 2) });
            _selectAll.IsEnabled = false;
        }
        /// <summary>Hides rows whose text doesn't contain the query (case-insensitive); empty query shows all.</summary>
        public void Filter(string text)
        {
            // Trimming means a whitespace-only query has length 0 and shows every row.
            text = (text ?? UiStrings.Cb()).Trim();
            foreach (var kv in _items)
            {
                // Only the first Run, the row's main text, is searched, so detail text added in
                // grey never matches a query.
                var body = ((kv.Key.Content as TextBlock)?.Inlines.FirstInline as Run)?.Text ?? UiStrings.Cb();
                kv.Key.Visibility = text.Length == 0 ||
                    body.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        public List<object> CheckedTags()
        {
            var tags = new List<object>();
            // Filtering doesn't uncheck anything, so a checked row that is collapsed still
            // contributes its tag. Tags come back in the order the rows were added.
            foreach (var kv in _items) if (kv.Key.IsChecked == true) tags.Add(kv.Value);
            return tags;
        }
    }
}
