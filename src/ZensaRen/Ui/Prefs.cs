/*
 * Persists small string settings as key=value lines in a file under the user's application data
 * folder, and builds on it a checklist field whose order and checked items are remembered. Prefs
 * reads the file once into a static cache; each Set updates the cache and rewrites the whole file,
 * ignoring I/O errors. PriorityListField restores both saved lists when it is constructed and
 * saves them again after every checkbox click or move.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
namespace ZensaRen.Ui;

/// <summary>
/// Hafif bir "son kullanılan" ayar deposu; değeri kaldığı yerden getirmek için.
/// </summary>
public static class Prefs
{
		private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Localization.UiStrings.EK(), Localization.UiStrings.Ek());

		private static Dictionary<string, string> cache;

		/// <summary>
		/// Loads lazily on the first call. Each line is split at its first '=', lines with no key
		/// are skipped, and later duplicates win. A read error leaves whatever was parsed so far.
		/// </summary>
		private static Dictionary<string, string> Load()
		{
			if (cache != null)
			{
				return cache;
			}
			cache = new Dictionary<string, string>();
			try
			{
				if (File.Exists(FilePath))
				{
					string[] array = File.ReadAllLines(FilePath, Encoding.UTF8);
					foreach (string text in array)
					{
						int num = text.IndexOf('=');
						if (num > 0)
						{
							cache[text.Substring(0, num)] = text.Substring(num + 1);
						}
					}
				}
			}
			catch
			{
			}
			return cache;
		}

		/// <summary>
		/// Keys are command and name joined by a localized separator; a null name always returns
		/// the fallback.
		/// </summary>
		public static string Get(string command, string name, string fallback)
		{
            if (name == null)
            {
	            return fallback;
            }
			string value;
			return Load().TryGetValue(command + Localization.UiStrings.EI() + name, out value) ? value : fallback;
		}

		/// <summary>
		/// True only when the stored text equals one localized string; any other stored text gives
		/// false, and a missing entry gives the fallback.
		/// </summary>
		public static bool GetBool(string command, string name, bool fallback)
		{
			string text = Get(command, name, null);
			return text != null ? (text == Localization.UiStrings.Ei()) : fallback;
		}

		/// <summary>
		/// Null names are ignored. A null value is stored as a localized default, two localized
		/// substrings are replaced, and the file is then rewritten from the full cache.
		/// </summary>
		public static void Set(string command, string name, string value)
		{
            if (name == null)
            {
	            return;
            }
			Dictionary<string, string> map = Load();
			string key = command + Localization.UiStrings.EI() + name;

			map[key] = (value ?? Localization.UiStrings.Cb()).Replace(Localization.UiStrings.EJ(), Localization.UiStrings.Ej()).Replace(Localization.UiStrings.bV(), Localization.UiStrings.Ej());
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
				StringBuilder stringBuilder = new StringBuilder();
				foreach (KeyValuePair<string, string> item in map)
				{
					stringBuilder.Append(item.Key).Append('=').Append(item.Value)
						.Append('\n');
				}
				File.WriteAllText(FilePath, stringBuilder.ToString(), Encoding.UTF8);
			}
			catch
			{
			}
		}
	}
	/// <summary>
	/// A checkable, reorderable list; its order and its checked set are saved as two separate prefs
	/// under the field's name.
	/// </summary>
	public class PriorityListField : Field
	{
		private readonly ListBox listBox = new ListBox();

		private readonly Dictionary<string, object> itemsByKey = new Dictionary<string, object>();

		public PriorityListField(string label, string prefsKey, string prefsName, IList<KeyValuePair<string, object>> items, double height)
			: base(label, prefsKey, prefsName, null)
		{
			foreach (KeyValuePair<string, object> pair in items)
			{
				itemsByKey[pair.Key] = pair.Value;
			}
			List<string> list = SplitList(Prefs.Get(prefsKey, prefsName + Localization.UiStrings.qB(), null));
			string text = Prefs.Get(prefsKey, prefsName + Localization.UiStrings.qb(), null);
			// No saved checked list means every item starts checked.
			HashSet<string> hashSet = text == null ? null : new HashSet<string>(SplitList(text));
			// Saved keys not among the items are dropped and unsaved items are appended in their
			// given order: saved [b, x, a] with items a, b, c gives b, a, c.
			List<string> ordered = list.Where((string u) => itemsByKey.ContainsKey(u)).ToList();
			IEnumerable<string> collection = items.Select((KeyValuePair<string, object> z) => z.Key).Where((string u) => !ordered.Contains(u));
			ordered.AddRange(collection);
			foreach (string item in ordered)
			{
				CheckBox checkBox = new CheckBox
				{
					Tag = item,
					IsChecked = (hashSet == null || hashSet.Contains(item)),
					VerticalAlignment = VerticalAlignment.Center,
					Margin = new Thickness(0.0, 1.0, 6.0, 1.0)
				};
				checkBox.Click += delegate
				{
					Save();
				};
				// The row's Tag holds its checkbox, which GetCheckBoxes reads back.
				StackPanel stackPanel = new StackPanel
				{
					Orientation = Orientation.Horizontal,
					Tag = checkBox
				};
				stackPanel.Children.Add(checkBox);
				stackPanel.Children.Add(new TextBlock
				{
					Text = item,
					VerticalAlignment = VerticalAlignment.Center
				});
				listBox.Items.Add(stackPanel);
			}
			listBox.BorderBrush = BetaDialog.FieldLine;
			listBox.Height = height;
			Button button = BetaDialog.SmallButton(Localization.UiStrings.qC(), Localization.UiStrings.qc());
			Button button2 = BetaDialog.SmallButton(Localization.UiStrings.qD(), null);
			button.Click += delegate
			{
				Move(-1);
			};
			button2.Click += delegate
			{
				Move(1);
			};
			StackPanel stackPanel2 = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Margin = new Thickness(0.0, 6.0, 0.0, 0.0)
			};
			stackPanel2.Children.Add(button);
			stackPanel2.Children.Add(button2);
			stackPanel2.Children.Add(new TextBlock
			{
				Text = Localization.UiStrings.qd(),
				Foreground = BetaDialog.Muted,
				FontSize = 11.5,
				VerticalAlignment = VerticalAlignment.Center
			});
			StackPanel stackPanel3 = new StackPanel();
			stackPanel3.Children.Add(listBox);
			stackPanel3.Children.Add(stackPanel2);
			// Validation fails when no item is checked.
			base.Validator = delegate
			{
				if (Checked().Count <= 0)
				{
					return Fail(Localization.UiStrings.qE());
				}
				return Pass();
			};
			Finish(stackPanel3);
		}

		/// <summary>
		/// Returns the values supplied for the checked items, in the list's current order.
		/// </summary>
		public List<object> Checked()
		{
			return GetCheckBoxes().Where((CheckBox c) => c.IsChecked == true).Select((CheckBox c) => itemsByKey[(string)c.Tag]).ToList();
		}

		/// <summary>
		/// Moves the selected row by offset and saves; nothing happens without a selection or at an
		/// end, e.g. index 0 with offset -1.
		/// </summary>
		private void Move(int offset)
		{
			int selectedIndex = listBox.SelectedIndex;
			if (selectedIndex < 0)
			{
				return;
			}
			int num = selectedIndex + offset;
			if (num >= 0 && num < listBox.Items.Count)
			{
				object item = listBox.Items[selectedIndex];
				listBox.Items.RemoveAt(selectedIndex);
				listBox.Items.Insert(num, item);
				listBox.SelectedIndex = num;
				Save();
			}
		}

		/// <summary>
		/// Saves nothing when the field has no prefs name; both lists are joined with the same
		/// separator that is used in keys.
		/// </summary>
		private void Save()
		{
			if (PrefsName != null)
			{
				List<CheckBox> list = GetCheckBoxes();
				Prefs.Set(PrefsKey, PrefsName + Localization.UiStrings.qB(), string.Join(Localization.UiStrings.EI(), list.Select((CheckBox c) => (string)c.Tag)));
				Prefs.Set(PrefsKey, PrefsName + Localization.UiStrings.qb(), string.Join(Localization.UiStrings.EI(), list.Where((CheckBox c) => c.IsChecked == true).Select((CheckBox c) => (string)c.Tag)));
			}
		}

		private List<CheckBox> GetCheckBoxes()
		{
			return (from StackPanel i in listBox.Items.Cast<StackPanel>()
				select (CheckBox)i.Tag).ToList();
		}

		/// <summary>
		/// Null or empty text gives an empty list.
		/// </summary>
		private static List<string> SplitList(string text)
		{
			if (!string.IsNullOrEmpty(text))
			{
				return text.Split(Localization.UiStrings.EI()).ToList();
			}
			return new List<string>();
		}
	}
