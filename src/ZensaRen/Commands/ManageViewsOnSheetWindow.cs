/*
 * Shows a modal WPF dialog that lists every viewport on one chosen sheet as a ViewportRow. In its
 * grid the user edits the view name, the title on the sheet and the detail number, and the edits
 * are written back in a single Revit transaction. Reload rebuilds the rows from the model when the
 * sheet changes, at construction and after each apply. After every cell edit, RecomputeConflicts
 * and Summary recheck the rows. ApplyClick adds its results to the public Changed and Problems
 * fields, which the caller reads after ShowDialog returns.
 */
using Autodesk.Revit.DB;
using ZensaRen.Ai;
using ZensaRen.Ui;
using Helpers;
using Licensing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace ZensaRen.Commands;

public class ManageViewsOnSheetWindow : Window
{
    /// <summary>
    /// Wraps a sheet so the combo box can display it; ToString supplies the item text.
    /// </summary>
    private class SheetItem
    {
        public ViewSheet Sheet;
        public override string ToString() => SheetHelpers.SheetLabel(Sheet);
    }

    private readonly Document doc;
    private readonly ComboBox comboSheet;
    private readonly DataGrid grid;
    private readonly TextBlock foot;
    /// <summary>
    /// A single list serves as the grid's ItemsSource and is refilled in place. A plain List raises
    /// no change notifications, so each change is followed by grid.Items.Refresh.
    /// </summary>
    private readonly List<ViewportRow> rows = new();

    /// <summary>
    /// Running total of rows applied without error, summed over every apply press while the window
    /// is open.
    /// </summary>
    public int Changed;
    public readonly List<string> Problems = new();

    public ManageViewsOnSheetWindow(Document doc, List<ViewSheet> sheets, ViewSheet start, IntPtr owner)
    {
        this.doc = doc;
        var root = SheetHelpers.BuildDialogFrame(this, Localization.UiStrings.E(), "Sửa tên view hoặc chú thích trên từng sheet.", owner);
        Width = 760; Height = 640; MinWidth = 560; MinHeight = 400;
        var dock = new DockPanel { Margin = new Thickness(12) };
        root.Children.Add(dock);

        comboSheet = new ComboBox { Padding = new Thickness(6, 3, 6, 3) };
        foreach (var s in sheets) comboSheet.Items.Add(new SheetItem { Sheet = s });
        // The selection is set before SelectionChanged is subscribed, so no reload fires here. If
        // start is not in the list, nothing is selected and the grid stays empty.
        comboSheet.SelectedItem = comboSheet.Items.Cast<SheetItem>().FirstOrDefault(x => x.Sheet.Id == start.Id);
        comboSheet.SelectionChanged += (_, _) => Reload();
        var pick = SheetHelpers.CreateLabeledField("Sheet", comboSheet);
        pick.Margin = new Thickness(0, 0, 0, 8);
        DockPanel.SetDock(pick, Dock.Top);
        dock.Children.Add(pick);

        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        var ok = SheetHelpers.CreateDialogButton("Đổi tên", true);
        ok.ToolTip = "Dùng Ctrl+C, Ctrl+V bảng để lặp tên một số view đồng loạt.";
        ok.Click += (_, _) => ApplyClick();
        var save = SheetHelpers.CreateDialogButton("Apply", true);
        save.IsDefault = true;
        // Applies the edits and then closes even when some rows failed. The first button applies
        // the same way but keeps the window open.
        save.Click += (_, _) => { ApplyClick(); Close(); };
        var close = SheetHelpers.CreateDialogButton("Đóng", false);
        close.IsCancel = true;
        close.Click += (_, _) => Close();
        actions.Children.Add(ok); actions.Children.Add(save); actions.Children.Add(close);
        DockPanel.SetDock(actions, Dock.Bottom);
        dock.Children.Add(actions);

        foot = new TextBlock { Foreground = BetaDialog.Muted, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 8, 2, 0) };
        DockPanel.SetDock(foot, Dock.Bottom);
        dock.Children.Add(foot);

        grid = SheetHelpers.CreateDataGrid(new (string, string, bool)[]
        {
            ("Tên view", nameof(ViewportRow.ViewName), false),
            ("Title trên sheet", nameof(ViewportRow.Title), false),
            ("Chú thích viewport", nameof(ViewportRow.Detail), false),
        });
        grid.Columns[2].Width = new DataGridLength(120);
        grid.ItemsSource = rows;
        grid.CellEditEnding += (_, _) =>
        {
            // Edit apply phải chạy sau khi DataGrid commit cell rồi mới đọc rows và Refresh.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                RecomputeConflicts();
                try { grid.Items.Refresh(); } catch { }
                Summary();
            }), System.Windows.Threading.DispatcherPriority.Background);
        };
        // Added last, so the DockPanel lets the grid fill whatever space remains between the top
        // and bottom bars.
        dock.Children.Add(grid);
        Reload();
    }

    private ViewSheet CurrentSheet() => (comboSheet.SelectedItem as SheetItem)?.Sheet;

    private void Reload()
    {
        // Commits any open cell edit first, so the grid is not left editing a row that the clear
        // below removes.
        try { grid.CommitEdit(DataGridEditingUnit.Row, true); } catch { }
        rows.Clear();
        var sheet = CurrentSheet();
        if (sheet is not null)
        {
            foreach (var vpId in sheet.GetAllViewports())
            {
                // Skips viewports whose element or view cannot be resolved, so those never get a
                // row.
                if (doc.GetElement(vpId) is not Viewport vp) continue;
                if (doc.GetElement(vp.ViewId) is not View view) continue;
                // A missing parameter or a null string becomes an empty string, so an untouched
                // row compares equal to its original value.
                var titleBefore = view.get_Parameter(BuiltInParameter.VIEW_DESCRIPTION)?.AsString() ?? "";
                var detailBefore = vp.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.AsString() ?? "";
                rows.Add(new ViewportRow
                {
                    ViewportElement = vp,
                    ViewElement = view,
                    OriginalViewName = view.Name,
                    ViewName = view.Name,
                    OriginalTitle = titleBefore,
                    Title = titleBefore,
                    OriginalDetail = detailBefore,
                    Detail = detailBefore,
                });
            }
        }
        rows.Sort((a, b) => NaturalSheetComparer.Instance.Compare(a.OriginalDetail, b.OriginalDetail));
        RecomputeConflicts();
        try { grid.Items.Refresh(); } catch { }
        Summary();
    }

    /// <summary>
    /// Flags a row when its view name or detail is blank, or when its trimmed detail repeats,
    /// ignoring case, one from an earlier row. For example, with details "A1" and "a1 ", only the
    /// second row is flagged. View names are not checked for duplicates here.
    /// </summary>
    private void RecomputeConflicts()
    {
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in rows)
        {
            r.Conflict = string.IsNullOrWhiteSpace(r.ViewName)
                || string.IsNullOrWhiteSpace(r.Detail)
                || !used.Add((r.Detail ?? "").Trim());
        }
    }

    /// <summary>
    /// Footer text: the total row count, plus the number of changed rows and the number of flagged
    /// rows when either is nonzero.
    /// </summary>
    private void Summary()
    {
        var changed = rows.Count(r => r.HasChanges());
        var conflicts = rows.Count(r => r.Conflict);
        foot.Text = rows.Count + " view"
            + (changed > 0 ? " · " + changed + " thay đổi chờ Apply" : "")
            + (conflicts > 0 ? " · " + conflicts + " lỗi duy nhất" : "");
    }

    /// <summary>
    /// Recomputes conflicts on the freshly committed edits, then takes only the rows that differ
    /// from their load-time values. A flagged row is recorded as a problem, and none of its edits
    /// are written.
    /// </summary>
    private void ApplyClick()
    {
        try { grid.CommitEdit(DataGridEditingUnit.Row, true); } catch { }
        RecomputeConflicts();
        var todo = rows.Where(r => r.HasChanges()).ToList();
        if (todo.Count == 0) { foot.Text = "Không có thay đổi."; return; }

        int done = 0;
        using (BetaBusy.While(new WindowInteropHelper(this).Handle, Localization.UiStrings.E()))
        using (var tr = new Transaction(doc, "RenriVia: Sửa view trên sheet"))
        {
            tr.Start();
            // Pass 1 tránh conflict tên: đẩy Detail đang dùng sang tên tạm trước khi gán tên mới.
            foreach (var r in todo.Where(r => r.Detail != r.OriginalDetail && !r.Conflict))
            {
                // The temporary value is built from the viewport's numeric id, so it differs for
                // each viewport. Two rows that swap details, say 1 and 2, then do not collide when
                // the second pass sets the final values. Failures here are ignored.
                try { r.ViewportElement.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER).Set("__TMP_" + AiTools.ToInt64Id(r.ViewportElement.Id).ToString()); }
                catch { }
            }

            BetaBusy.Total(todo.Count);
            foreach (var r in todo)
            {
                BetaBusy.Step();
                bool ok = true;
                var tag = SheetHelpers.SheetLabel(CurrentSheet()) + " · " + r.OriginalViewName;
                // A flagged row counts as not done and adds one problem entry, even when only its
                // name or title changed.
                if (r.Conflict)
                {
                    Problems.Add(tag + ": chú thích trống hoặc trùng chú thích khác");
                    ok = false;
                }
                else
                {
                    if (r.ViewName != r.OriginalViewName)
                    {
                        // The name is trimmed on write, but the change test above compares
                        // untrimmed text, so "Plan " against "Plan" counts as a change.
                        try { r.ViewElement.Name = r.ViewName.Trim(); }
                        catch (Exception e) { Problems.Add(tag + ": không đổi được tên view \"" + r.ViewName + "\" (" + e.Message + ")"); ok = false; }
                    }
                    if ((r.Title ?? "") != (r.OriginalTitle ?? ""))
                    {
                        try { r.ViewElement.get_Parameter(BuiltInParameter.VIEW_DESCRIPTION).Set(r.Title ?? ""); }
                        catch (Exception e) { Problems.Add(tag + ": không đổi được Title trên sheet (" + e.Message + ")"); ok = false; }
                    }
                    if (r.Detail != r.OriginalDetail)
                    {
                        try { r.ViewportElement.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER).Set(r.Detail.Trim()); }
                        catch (Exception e)
                        {
                            Problems.Add(tag + ": không đổi được chú thích \"" + r.Detail + "\" (" + e.Message + ")");
                            // Pass 1 đã đẩy về tên tạm; phải đưa lại để kết quả không lệch khỏi bảng cũ.
                            try { r.ViewportElement.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER).Set(r.OriginalDetail); } catch { }
                            ok = false;
                        }
                    }
                }
                // A row counts as done only if every field it tried to write succeeded. Fields
                // that did succeed on a failed row still persist, because the transaction commits
                // regardless.
                if (ok) done++;
            }
            tr.Commit();
        }
        Changed += done;
        // Rereads the model so the rows reflect the committed values. The footer text set next
        // then overwrites the summary that Reload wrote.
        Reload();
        // For example, with 5 rows to apply and 3 done, the message reports 3 views changed and 2
        // errors.
        foot.Text = "Đã đổi " + done + " view" + (todo.Count > done ? ", " + (todo.Count - done) + " lỗi" : "") + ".";
    }
}
