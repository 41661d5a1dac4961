/*
 * Fills WPF dialog bodies from a key/value map and reports what they hold. Fill, Apply and
 * Describe walk the logical tree with Descendants and recognise two shapes: a CheckBox with a
 * plain string caption, and a StackPanel row whose first child is a label TextBlock and whose
 * second holds the input (ComboBox, TextBox, path Grid or checkbox panel). Keys match
 * case-insensitively, and a repeated label is numbered by the order it appears, so keys from
 * Describe feed back into Apply and Fill. Fill reads static state set elsewhere (Overrides, Demo,
 * CaptureDirectory, CaptureTag) and paces itself with Pause, which keeps the dispatcher running;
 * screenshots go to numbered PNGs indexed in gui.tsv.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZensaRen.Ui;
using Helpers;
using Licensing;

namespace ZensaRen.Infrastructure;

public static class TestHooks
{
   public static bool Active;

   /// <summary>
   /// Demo mode — <see cref="Fill"/> shows the owning dialog and fills it the way a user would, with
   /// pauses between fields and the cursor guided to each control.
   /// </summary>
   public static bool Demo;

   /// <summary>
   /// Null until SetLogPath is called; while it is null, Log still builds each line but writes
   /// nothing.
   /// </summary>
   static string logFile;
   /// <summary>
   /// Counter that prefixes capture file names; it is incremented before use, so the first image is
   /// named 1-&lt;id&gt;.png, and it is never reset during the process.
   /// </summary>
   static int shotSeq;

   /// <summary>
   /// Values that Fill applies; when null, Fill uses an empty case-insensitive map, so nothing is
   /// filled and only the validator decides. Keys starting with "__" are commands, and keys with
   /// the note prefix are demo notes.
   /// </summary>
   internal static Dictionary<string, string> Overrides;
   /// <summary>
   /// Inserted as the third tab-separated column of every log line; it starts empty, so the column
   /// is present but blank.
   /// </summary>
   internal static string LogContext = "";
   /// <summary>
   /// Grows for every Toast call, one "kind:summary" entry each, and is never trimmed here.
   /// </summary>
   internal static readonly List<string> ToastHistory = [];
   /// <summary>
   /// Optional listener, called after the log line is written, with the kind and "title:summary".
   /// </summary>
   internal static Action<string, string> ToastShown;
   /// <summary>
   /// While null, SaveRegionImage does nothing; in Fill, a non-null value also turns off demo
   /// animation, so a shown dialog is filled at once and captured.
   /// </summary>
   internal static string CaptureDirectory;
   /// <summary>
   /// Written, escaped, into the third column of each gui.tsv row.
   /// </summary>
   internal static string CaptureTag = "";
   /// <summary>
   /// Links a path TextBox to the field object behind it, so Choose(Grid) can refresh that object;
   /// entries are added outside this class.
   /// </summary>
   internal static readonly Dictionary<TextBox, object> TextBoxValues = new();

   /// <summary>Appends one line to the test-hook log, when a log path has been set.</summary>
   public static void Log(string kind, string text)
   {
      // Tabs become four spaces and newlines become " / " in the text, so a message cannot split
      // its record across columns or lines.
      var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + kind + "\t" + LogContext
         + "\t" + (text ?? "").Replace("\t", "    ").Replace("\n", " / ");
      try
      {
         // Any IO failure is swallowed, so logging can never interrupt the run it records.
         if (logFile != null) File.AppendAllText(logFile, line + Environment.NewLine);
      }
      catch
      {
         /* best effort */
      }
   }

   internal static void SetLogPath(string path)
   {
      logFile = path;
   }

   /// <summary>
   /// Records a toast three ways: a history entry, a log line whose kind is upper-cased after
   /// "TOAST-", and the ToastShown callback. Only the first 30 details are joined; with 40 details,
   /// 30 are logged, separated by " | ".
   /// </summary>
   public static void Toast(string kind, string title, string summary, IEnumerable<string> details)
   {
      var detailStr = details == null ? "" : string.Join(" | ", details.Take(30));
      ToastHistory.Add(kind + ":" + summary);
      Log("TOAST-" + kind.ToUpperInvariant(), title + " :: " + summary + (detailStr.Length > 0 ? " :: " + detailStr : ""));
      ToastShown?.Invoke(kind, title + ":" + summary);
   }

   /// <summary>
   /// Renders one screen region (device pixels) to a numbered PNG in <see cref="CaptureDirectory"/> and
   /// appends a row to gui.tsv.
   /// </summary>
   internal static string SaveRegionImage(Int32Rect r, string id, string kind, string element = "")
   {
      // Regions under 10 device pixels in width or height are skipped, and so is everything when
      // no capture directory is set; null then means no image was written.
      if (CaptureDirectory == null || r.Width < 10 || r.Height < 10) return null;
      try
      {
         Directory.CreateDirectory(CaptureDirectory);
         var name = ++shotSeq + "-" + id + ".png";
         // Copies from the whole-screen DC, so the capture holds whatever is on top at those
         // coordinates; this is why Fill raises the dialog to Topmost first.
         var hdc = GetDC(IntPtr.Zero);
         var mem = CreateCompatibleDC(hdc);
         var bmp = CreateCompatibleBitmap(hdc, r.Width, r.Height);
         var old = SelectObject(mem, bmp);
         try
         {
            BitBlt(mem, 0, 0, r.Width, r.Height, hdc, r.X, r.Y, 0x00CC0020); // SRCCOPY
            // Converts the GDI bitmap into a WPF source while the bitmap still exists; the finally
            // block deletes it afterwards.
            var src = Imaging.CreateBitmapSourceFromHBitmap(bmp, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(src));
            using var fs = File.Create(Path.Combine(CaptureDirectory, name));
            enc.Save(fs);
         }
         finally
         {
            // Puts the memory DC's original bitmap back before deleting the new one, then frees
            // the handles in reverse order of creation; this runs even if encoding throws.
            SelectObject(mem, old);
            DeleteObject(bmp);
            DeleteDC(mem);
            ReleaseDC(IntPtr.Zero, hdc);
         }
         // The index row is written only after the PNG is saved. Its columns are file name, id,
         // tag, kind and element.
         File.AppendAllText(Path.Combine(CaptureDirectory, "gui.tsv"),
            name + "\t" + id + "\t" + Escape(CaptureTag) + "\t" + Escape(kind) + "\t" + Escape(element) + Environment.NewLine, System.Text.Encoding.UTF8);
         return name;
      }
      catch (Exception e)
      {
         // A failed capture is logged as a warning and reported as null, so the run continues.
         Log("WARN", "screenshot failed: " + e.Message);
         return null;
      }
   }

   /// <summary>
   /// Converts the window's position and size from device-independent units to device pixels. At
   /// 150% scale M11 is 1.5, so Left 100 and width 400 become X 150 and width 600. A window with no
   /// presentation source yet uses the identity matrix.
   /// </summary>
   static Int32Rect Rect(Window w)
   {
      var m = PresentationSource.FromVisual(w)?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
      return new((int)Math.Round(w.Left * m.M11), (int)Math.Round(w.Top * m.M22),
         (int)Math.Round(w.ActualWidth * m.M11), (int)Math.Round(w.ActualHeight * m.M22));
   }

   /// <summary>
   /// Win32 screen and GDI functions used only by SaveRegionImage.
   /// </summary>
   [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr h);
   [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr h, IntPtr dc);
   [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr h);
   [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleBitmap(IntPtr h, int w, int ht);
   [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr h, IntPtr o);
   [DllImport("gdi32.dll")] static extern bool BitBlt(IntPtr d, int x, int y, int w, int h, IntPtr s, int sx, int sy, uint op);
   [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr h);
   [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr h);

   /// <summary>Pumps the dispatcher for the given time so the UI keeps updating while waiting.</summary>
   public static void Pause(int ms)
   {
      // Zero or negative times return at once. Otherwise a nested dispatcher frame runs until the
      // timer's first tick stops the timer and ends the frame, so layout, input and rendering go
      // on during the wait on the calling thread's dispatcher.
      if (ms <= 0) return;
      var frame = new DispatcherFrame();
      var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
      t.Tick += (s, e) => { t.Stop(); frame.Continue = false; };
      t.Start();
      Dispatcher.PushFrame(frame);
   }

   /// <summary>
   /// Walks up logical parents; returns null when the element is not inside a Window's logical
   /// tree.
   /// </summary>
   static Window OwnerWindow(DependencyObject d)
   {
      for (var cur = d; cur != null; cur = LogicalTreeHelper.GetParent(cur))
         if (cur is Window w) return w;
      return null;
   }

   /// <summary>
   /// Snapshot of a holder's value, used only to tell whether a fill changed it: a path Grid gives
   /// its first TextBox text, a checkbox panel a ";"-joined list of markers, other types null.
   /// </summary>
   static string Get(UIElement control) => control switch
   {
      ComboBox cb => cb.SelectedItem?.ToString() ?? "",
      TextBox tb => tb.Text,
      Grid g => g.Children.OfType<TextBox>().FirstOrDefault()?.Text,
      StackPanel sp => string.Join(";", Descendants(sp).OfType<CheckBox>().Select(c => c.IsChecked == true ? Beta.Check : Beta.Uncheck)),
      _ => null,
   };

   /// <summary>
   /// Fills every editable control in <paramref name="body"/> from <see cref="Overrides"/>: checkboxes
   /// match their caption, field rows match their label (a repeated label takes "label 2", "label 3", ...
   /// when such a key exists). In <see cref="Demo"/> mode the owning dialog is shown and every field is
   /// filled visibly. A "__choice" value is forced through <paramref name="setChoice"/>, "__noOk" refuses;
   /// otherwise the validator decides.
   /// </summary>
   public static bool Fill(Panel body, Func<bool> validate, Action<string> setChoice)
   {
      // The working map is Overrides itself, with whatever comparer it was built with, or else an
      // empty case-insensitive map.
      var a = Overrides ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      // Keys some control used; whatever is left over is logged as a warning after filling.
      var handled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

      var win = Demo ? OwnerWindow(body) : null; // the action dialog, when Fill is driving one
      if (win != null)
      {
         win.Show();
         Pause(900); // let the dialog settle before the demo drives it
      }
      // Animation runs only with no capture directory; with one, the shown dialog is filled
      // without animation and then screenshotted.
      var demo = win != null && CaptureDirectory == null;

      for (int pass = 0; pass < 2; pass++) // anything a fill opens asynchronously settles in the second pass
      {
         // Duplicate counts restart each pass, so a repeated row gets the same number in both
         // passes.
         var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
         foreach (var c in Descendants(body))
         {
            // Checkboxes with a TextBlock caption belong to checklist rows and are set through
            // their panel, not here.
            if (c is CheckBox cb && cb.Content is not TextBlock)
            {
               var key = cb.Content as string;
               if (key == null || !a.TryGetValue(key, out var val)) continue;
               var before = cb.IsChecked;
               // Only the first pass animates; the second pass re-applies the same values
               // silently.
               if (demo && pass == 0)
               {
                  var note = Notes(a, key);
                  var bubble = note != null ? CursorGuide.ShowCalloutBubble(win, cb, note) : null;
                  CursorGuide.GlideToElement(cb, 450);
                  Pause(note != null ? 900 : 200);
                  Choose(cb, val);
                  // The hover effect is shown only when the click actually changed the box.
                  if (cb.IsChecked != before) CursorGuide.HoverElement(cb);
                  Pause(note != null ? 1300 : 400);
                  bubble?.Close();
               }
               else Choose(cb, val);
               handled.Add(key);
               // A short pause after a real change in a visible dialog, but not in demo mode, lets
               // the dialog redraw before the next field.
               if (win != null && !demo && cb.IsChecked != before) Pause(350);
               continue;
            }
            // A field row: the label TextBlock first, the input holder second; rows with a null
            // label are skipped.
            if (c is StackPanel sp0 && sp0.Children.Count >= 2 && sp0.Children[0] is TextBlock lab)
            {
               var baseLabel = Label(lab);
               if (baseLabel == null) continue;
               // The second row labelled "Input" gets dup 2; if the map has "Input 2", that key
               // fills it, otherwise plain "Input" fills every repeat.
               var dup = seen.TryGetValue(baseLabel, out var d0) ? d0 + 1 : 1;
               seen[baseLabel] = dup;
               var label = a.ContainsKey(baseLabel + " " + dup) ? baseLabel + " " + dup : baseLabel; // per-row repeats
               if (!a.TryGetValue(label, out var val)) continue;
               handled.Add(label);
               var holder = sp0.Children[1];
               // The value before filling is taken only when a window is shown, because it is used
               // only to decide the pause.
               var beforeText = win != null ? Get(holder) : null;
               if (demo && pass == 0)
               {
                  DemoField(win, holder, baseLabel, val, Notes(a, baseLabel, dup));
               }
               else
               {
                  switch (holder)
                  {
                     case ComboBox combo: Choose(combo, val, baseLabel); break;
                     case TextBox tb: Choose(tb, val); break;
                     case Grid g: Choose(g, val); break;
                     case StackPanel csp: Choose(csp, val, baseLabel); break;
                  }
                  if (win != null && Get(holder) != beforeText) Pause(450);
               }
            }
         }
      }
      if (win != null)
      {
         // The OK button is the window's default button; if none exists it is null and no focus or
         // click happens.
         var okBtn = Descendants(win).OfType<Button>().FirstOrDefault(b => b.IsDefault);
         okBtn?.Focus();
         Pause(demo ? 500 : 900);
         if (demo) CursorGuide.HoverAndClickElement(okBtn);
         if (!demo)
         {
            // Topmost keeps the dialog above the host application while it is captured.
            win.Topmost = true;
            Pause(200);
            // The capture is named after the first TextBlock of 15pt or larger, falling back to
            // the window title.
            SaveRegionImage(Rect(win), "dialog", Descendants(win).OfType<TextBlock>().FirstOrDefault(t => t.FontSize >= 15)?.Text ?? win.Title, "");
            win.Topmost = false;
         }
         // The dialog is hidden rather than closed, so the window object stays usable after Fill
         // returns.
         win.Hide();
         Pause(150);
      }

      // Command keys and note keys are not expected to match a control, so they are left out of
      // the warning.
      foreach (var k in a.Keys)
      { // anything set in values.txt that no control in this dialog claimed
         if (!k.StartsWith("__") && !k.StartsWith(Beta.Notes) && !handled.Contains(k)) Log("WARN", "values.txt: no control labelled " + k);
      }

      // "__choice" takes precedence over "__noOk" and skips validation entirely; setChoice
      // receives the raw value.
      if (a.TryGetValue("__choice", out var choice))
      {
         setChoice(choice);
         Log("CHOICE", "selected " + choice);
         return true;
      }
      if (a.TryGetValue("__noOk", out _))
      {
         Log("CHOICE", "REFUSED so values.txt can be completed (no OK pressed)");
         return false;
      }
      // The validator runs only when neither command key is present.
      bool ok = validate();
      if (!ok)
      {
         // Error lines are the visible, non-empty TextBlocks whose Foreground is the
         // BetaDialog.Error brush instance itself.
         var errors = Descendants(body).OfType<TextBlock>().Where(t => t.Visibility == Visibility.Visible && t.Foreground == BetaDialog.Error && !string.IsNullOrEmpty(t.Text)).Select(t => t.Text);
         Log("INVALID", "validation failed: " + string.Join(" / ", errors));
      }
      // The final state of the body is logged whether validation passed or failed.
      Log("CHOICE", Capture(body));
      return ok;
   }

   /// <summary>
   /// Fills the already-built <paramref name="body"/> from the supplied values the same way
   /// <see cref="Fill"/> does, without forcing a choice or running the validator.
   /// Returns the supplied keys that no control in the dialog claimed.
   /// </summary>
   public static List<string> Apply(Panel body, Dictionary<string, string> values)
   {
      // Copies the input into a case-insensitive map, so the caller's map is left unchanged; keys
      // that differ only in case make this constructor throw.
      var dict = new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);
      var handled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

      // Unlike Fill, nothing pauses between passes, so the second pass sees only what changed
      // synchronously.
      for (int pass = 0; pass < 2; pass++) // anything a fill opens asynchronously settles in the second pass (mirrors Fill)
      {
         var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
         foreach (var c in Descendants(body))
         {
            if (c is CheckBox cb && cb.Content is not TextBlock)
            {
               var key = cb.Content as string;
               if (key == null || !dict.TryGetValue(key, out var val)) continue;
               Choose(cb, val);
               handled.Add(key);
               continue;
            }
            if (c is StackPanel sp0 && sp0.Children.Count >= 2 && sp0.Children[0] is TextBlock lab)
            {
               var baseLabel = Label(lab);
               if (baseLabel == null) continue;
               var dup = seen.TryGetValue(baseLabel, out var d0) ? d0 + 1 : 1;
               seen[baseLabel] = dup;
               var label = dict.ContainsKey(baseLabel + " " + dup) ? baseLabel + " " + dup : baseLabel;
               if (!dict.TryGetValue(label, out var val)) continue;
               handled.Add(label);
               var holder = sp0.Children[1];
               switch (holder)
               {
                  case ComboBox combo: Choose(combo, val, baseLabel); break;
                  case TextBox tb: Choose(tb, val); break;
                  case Grid g: Choose(g, val); break;
                  case StackPanel csp: Choose(csp, val, baseLabel); break;
               }
            }
         }
      }
      // Unlike Fill, command and note keys are not filtered, so they come back as unclaimed.
      return dict.Keys.Where(k => !handled.Contains(k)).ToList();
   }

   /// <summary>
   /// Lists every settable cell of the panel as rows: checkboxes, and field rows with their
   /// combo choices, text, path or checkbox labels. Read-only twin of <see cref="Apply"/>.
   /// </summary>
   public static List<object> Describe(Panel body)
   {
      var rows = new List<object>();
      var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
      foreach (var c in Descendants(body))
      {
         // Only a plain string caption makes a stand-alone checkbox row; checkboxes with a
         // TextBlock caption appear inside a "checks" row instead.
         if (c is CheckBox cb && cb.Content is string key)
         {
            rows.Add(new Dictionary<string, object>
            {
               ["key"] = key, ["type"] = "check", ["value"] = cb.IsChecked == true ? Beta.Check : Beta.Uncheck, ["enabled"] = cb.IsEnabled
            });
            continue;
         }
         if (c is StackPanel sp0 && sp0.Children.Count >= 2 && sp0.Children[0] is TextBlock lab)
         {
            var label = Label(lab);
            if (label == null) continue;
            var dupIdx = seen.TryGetValue(label, out var d0) ? d0 + 1 : 1;
            seen[label] = dupIdx;
            // The first occurrence keeps the bare label and later ones get " 2", " 3" and so on,
            // matching the keys that Apply and Fill look for.
            var row = new Dictionary<string, object> { ["key"] = dupIdx > 1 ? label + " " + dupIdx : label };
            var control = sp0.Children[1];
            switch (control)
            {
               case ComboBox combo:
                  row["type"] = "combo"; row["value"] = combo.SelectedItem?.ToString() ?? "";
                  // At most 60 items are listed, each as its display text, with null shown as
                  // empty.
                  row["items"] = combo.Items.Cast<object>().Take(60).Select(i => (object)(i?.ToString() ?? "")).ToList();
                  break;
               case TextBox tb:
                  row["type"] = "text"; row["value"] = tb.Text;
                  // When the label TextBlock holds more than its first Run, the remainder becomes
                  // a hint: with Text "Count (1-10)" and label "Count", the hint is "(1-10)".
                  if (lab.Text != label) row["hint"] = lab.Text.Substring(Math.Min(label.Length, lab.Text.Length)).Trim();
                  break;
               case Grid g:
                  row["type"] = "path"; row["value"] = g.Children.OfType<TextBox>().FirstOrDefault()?.Text;
                  break;
               case StackPanel csp:
                  row["type"] = "checks";
                  // At most 80 checklist labels are listed.
                  row["items"] = Descendants(csp).OfType<CheckBox>().Where(b => b.Content is TextBlock).Select(b => (object)Label((TextBlock)b.Content)).Take(80).ToList();
                  break;
               // Holders of other types produce no row, but their duplicate number has already
               // been counted.
               default: continue;
            }
            rows.Add(row);
         }
      }
      return rows;
   }

   /// <summary>
   /// Looks up "note: label n"; the first occurrence also accepts plain "note: label", so index 2
   /// matches only "note: Input 2".
   /// </summary>
   static string Notes(Dictionary<string, string> a, string label, int index = 1)
   {
      if (a.TryGetValue(Beta.Notes + label + " " + index, out var v) || (index == 1 && a.TryGetValue(Beta.Notes + label, out v))) return v;
      return null;
   }

   static void DemoField(Window win, UIElement holder, string label, string value, string note)
   {
      var fe = holder as FrameworkElement;
      var bubble = note != null ? CursorGuide.ShowCalloutBubble(win, fe, note) : null;
      try
      {
         CursorGuide.GlideToElement(fe, 500);
         Pause(note != null ? 700 : 150);
         switch (holder)
         {
            case ComboBox cb:
               // Matched the same way as Choose(ComboBox), but only to decide what the animation
               // points at; the real selection happens below.
               var target = FindItem(cb, value);
               var changes = target != null && !Equals(target, cb.SelectedItem);
               // The drop-down is opened only when there is more than one item to choose from.
               if (cb.Items.Count > 1)
               {
                  CursorGuide.HoverElement(cb);
                  cb.IsDropDownOpen = true;
                  Pause(700);
                  // The item container can be null when it has not been generated; the glide to
                  // the item is then skipped.
                  if (target != null && cb.ItemContainerGenerator.ContainerFromItem(target) is FrameworkElement item)
                  {
                     item.BringIntoView();
                     Pause(150);
                     CursorGuide.GlideToElement(item, 450);
                     CursorGuide.HoverElement(item);
                  }
                  Pause(250);
               }
               Choose(cb, value, label);
               cb.IsDropDownOpen = false;
               Pause(changes ? 700 : 400);
               break;
            case TextBox tb:
               // Typing is shown only when the text differs; the value is then typed into the
               // selected text.
               if (tb.Text != value)
               {
                  CursorGuide.HoverElement(tb);
                  tb.SelectAll();
                  Pause(300);
                  CursorGuide.TypeTextSlowly(tb, value, 70);
               }
               Pause(500);
               break;
            case Grid g:
               var browse = g.Children.OfType<Button>().FirstOrDefault();
               var box = g.Children.OfType<TextBox>().FirstOrDefault();
               if (browse != null)
               {
                  CursorGuide.GlideToElement(browse, 450);
                  CursorGuide.HoverElement(browse);
               }
               var popup = box != null ? CursorGuide.ShowFileListPopup(box, value) : null;
               Pause(popup != null ? 2200 : 400);
               popup?.Close();
               // After the visible typing, Choose sets the final text and refreshes the field
               // object behind the box.
               if (box != null) CursorGuide.TypeTextSlowly(box, value, 12);
               Choose(g, value);
               Pause(500);
               break;
            case StackPanel sp:
               Choose(sp, value, label);
               Pause(600);
               break;
         }
         Pause(note != null ? 900 : 200);
      }
      finally
      {
         // The callout bubble is closed even if a step throws.
         bubble?.Close();
      }
   }

   /// <summary>
   /// With "Large|Med", it tries an exact match for "Large", then any item containing "Large", and
   /// only then "Med"; empty alternatives are skipped, and null means nothing matched.
   /// </summary>
   static object FindItem(ComboBox cb, string text)
   {
      foreach (var t in text.Split('|').Select(s => s.Trim()).Where(s => s.Length > 0))
      {
         // the blank marker takes the first item; otherwise an exact display-text match wins over a substring one
         var hit = t == Beta.Blank
            ? cb.Items.Cast<object>().FirstOrDefault()
            : cb.Items.Cast<object>().FirstOrDefault(i => string.Equals(i?.ToString(), t, StringComparison.OrdinalIgnoreCase))
              ?? cb.Items.Cast<object>().FirstOrDefault(i => (i?.ToString() ?? "").IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0);
         if (hit != null) return hit;
      }
      return null;
   }

   /// <summary>
   /// When the first inline is a Run, its text is the key; otherwise the whole Text is used.
   /// </summary>
   static string Label(TextBlock tb) => (tb.Inlines.FirstInline as Run)?.Text ?? tb.Text; // bold prefix if present

   /// <summary>
   /// Same alternative matching as FindItem. When nothing matches, the current selection stays and
   /// a warning lists up to 25 items; an empty combo gives no warning.
   /// </summary>
   static void Choose(ComboBox cb, string text, string label)
   {
      object hit = null;
      foreach (var raw in text.Split('|'))
      {
         var t = raw.Trim();
         if (t == "") continue;
         hit = t == Beta.Blank
            ? cb.Items.Cast<object>().FirstOrDefault()
            : cb.Items.Cast<object>().FirstOrDefault(i => string.Equals(i?.ToString(), t, StringComparison.OrdinalIgnoreCase))
              ?? cb.Items.Cast<object>().FirstOrDefault(i => (i?.ToString() ?? "").IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0);
         if (hit != null) break;
      }
      if (hit != null) cb.SelectedItem = hit;
      else if (cb.Items.Count > 0)
         Log("WARN", "'" + label + "': no value matching '" + text + "' in " +
            string.Join("|", cb.Items.Cast<object>().Take(25)));
   }

   static void Choose(TextBox tb, string text) => tb.Text = text;

   static void Choose(Grid g, string text) // file/folder grids — a '|' list means several files
   {
      var box = g.Children.OfType<TextBox>().FirstOrDefault();
      if (box == null) return;
      box.Text = text;
      // the field object behind the box keeps its own path list; refresh it the way its handlers do
      var holder = FieldValue(box);
      // Calls a public parameterless TextValueChanged method on the field object, when it has one.
      holder?.GetType().GetMethod("TextValueChanged")?.Invoke(holder, null);
      if (holder != null && holder.GetType().Name == "FilePath")
      {
         var list = (System.Collections.Generic.List<string>)holder.GetType().GetProperty("Path").GetValue(holder);
         list.Clear();
         // A directory fills the list with its top-level files; otherwise each "|"-separated entry
         // that exists as a file is kept, so "a.txt|missing.txt" keeps only a.txt. The list is
         // then passed to the delegate in the private Owner field.
         if (Directory.Exists(text)) list.AddRange(Directory.GetFiles(text));
         else list.AddRange(text.Split('|').Where(File.Exists));
         (holder.GetType().GetField("Owner", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(holder) as Delegate)?.DynamicInvoke(list);
      }
   }

   /// <summary>
   /// Null for text boxes that no field object was registered for.
   /// </summary>
   static object FieldValue(TextBox tb) => TextBoxValues.TryGetValue(tb, out var f) ? f : null;

   /// <summary>
   /// Comma-separated names. Each enabled row ends up ticked exactly when its trimmed label is
   /// listed, so unnamed rows are unticked, "*" ticks every row, and disabled rows are left as they
   /// are.
   /// </summary>
   static void Choose(StackPanel cs, string text, string label)
   {
      var names = new HashSet<string>(text.Split(','), StringComparer.OrdinalIgnoreCase);
      var all = names.Contains(Beta.Blank);
      var rows = Descendants(cs).OfType<CheckBox>().Where(b => b.Content is TextBlock).ToList();
      foreach (var i in rows)
      {
         var t = Label((TextBlock)i.Content)?.Trim();
         var want = all || names.Contains(t ?? "");
         if (i.IsEnabled && i.IsChecked.GetValueOrDefault() != want)
         {
            i.IsChecked = want;
            i.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); // the row's real click handler, not just IsChecked
         }
      }
      if (rows.Count == 0) Log("WARN", "'" + label + "' has no checkboxes to set");
   }
   /// <summary>
   /// Ticks the box for the check marker, "CHECK" or "true" (case-insensitive); any other text
   /// unticks it. Click is raised only when the state changes.
   /// </summary>
   static void Choose(CheckBox cb, string text)
   {
      var on = text == Beta.Check || text.Equals("CHECK", StringComparison.OrdinalIgnoreCase) || text.Equals("true", StringComparison.OrdinalIgnoreCase);
      if (cb.IsChecked.GetValueOrDefault() != on)
      {
         cb.IsChecked = on;
         cb.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); // the row's real click handler, not just IsChecked
      }
   }

   /// <summary>
   /// Flattens the body into label=value parts for the log. Checklist rows are not recorded,
   /// repeated labels appear unnumbered, and TextBlocks placed directly in the body appear with the
   /// item prefix.
   /// </summary>
   static string Capture(Panel body)
   {
      var parts = new List<string>();
      foreach (var c in Descendants(body))
      {
         if (c is StackPanel sp && sp.Children.Count >= 2
             && sp.Children[0] is TextBlock lab)
         {
            var label = Label(lab);
            var holder = sp.Children[1];
            switch (holder)
            {
               case ComboBox cb: parts.Add(label + "=" + cb.SelectedItem?.ToString()); break;
               case TextBox tb: parts.Add(label + "=" + tb.Text); break;
               case Grid g: parts.Add(label + "=" + g.Children.OfType<TextBox>().FirstOrDefault()?.Text); break;
            }
         }
         else if (c is CheckBox cb && cb.Content is string key)
            parts.Add(key + "=" + (cb.IsChecked == true ? Beta.Check : Beta.Uncheck));
         else if (c is TextBlock tb && ReferenceEquals(tb.Parent, body) && !string.IsNullOrEmpty(tb.Text))
            parts.Add(Beta.Item + tb.Text);
      }
      return string.Join(";TLENKO;", parts);
   }

   /// <summary>
   /// Depth-first pre-order walk over the logical tree with an explicit stack; children are pushed
   /// in reverse, so they come out in document order. The start node is yielded too when it is a
   /// FrameworkElement. Each node's children are copied when it is popped, so controls created by a
   /// fill under an already visited node are seen only in the next pass.
   /// </summary>
   static IEnumerable<FrameworkElement> Descendants(DependencyObject d)
   {
      var stack = new Stack<DependencyObject>();
      stack.Push(d);
      while (stack.Count > 0)
      {
         var cur = stack.Pop();
         if (cur is FrameworkElement fe) yield return fe;
         foreach (var child in LogicalTreeHelper.GetChildren(cur).OfType<DependencyObject>().Reverse().ToList()) stack.Push(child);
      }
   }

   /// <summary>
   /// Same replacement as the text column of Log, and null becomes empty, so a value cannot break a
   /// gui.tsv row.
   /// </summary>
   internal static string Escape(string s) => (s ?? "").Replace("\t", "    ").Replace("\n", " / ");
}

/// <summary>Markers of the values.txt format that TestHooks reads and writes.</summary>
internal static class Beta
{
   /// <summary>A ticked and an unticked box: the boolean texts that AiCommands also writes for true and false.</summary>
   public static readonly string Check = Localization.UiStrings.Ei();
   public static readonly string Uncheck = Localization.UiStrings.es();
   /// <summary>Key prefix of a demo note: "note: label" or "note: label 2".</summary>
   public const string Notes = "note: ";
   /// <summary>Picks the first item of a list, or every row of a checklist.</summary>
   public const string Blank = "*";
   /// <summary>Prefix of a listed text entry.</summary>
   public const string Item = "- ";
}
