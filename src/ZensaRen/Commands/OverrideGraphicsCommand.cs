/*
 * Lets the user colour elements in the active view, or clear their graphic overrides, through a
 * modal dialog. ExecuteLicensed first checks that the view can take overrides. It then builds the
 * dialog, where RefreshAction keeps the controls and the swatch preview in step with the choices.
 * After confirmation it either clears every overridden element in the view in one transaction, or
 * applies overrides to the preselected elements and then to each element the user picks until they
 * cancel. Each of those elements gets its own transaction inside a TransactionGroup.
 * TryNamedColor, RandomColor and BuildOverrides turn the chosen colour source into an
 * OverrideGraphicSettings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ZensaRen.Infrastructure;
using ZensaRen.Ui;
using Color = System.Windows.Media.Color;
using Toast = ZensaRen.Ui.BetaToast;
using UiStrings = Localization.UiStrings;
using View = Autodesk.Revit.DB.View;

namespace ZensaRen.Commands;

/// <summary>
/// Manual mode is needed because the command opens its own transactions and a transaction group.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class OverrideGraphicsCommand : LicensedCommand
{
    private const string CommandName = "Override Graphics";
    private const string CmdKey = "OverrideGraphics";

    private const string ModePick = "Colour the elements I click";
    private const string ModeReset = "Reset the elements I click (remove the colour)";
    private const string ModeResetView = "RESET: remove the colour from every element in this view";
    private const string ColorRandomEach = "Random: a different colour for each element";
    private const string ColorRandomAll = "Random: one colour for all";
    private const string ColorCustom = "Custom (R, G, B)";

    /// <summary>
    /// Each entry pairs a display name with a colour string that TryNamedColor passes to the WPF
    /// ColorConverter, so every value must be a string that converter accepts; the first key is the
    /// default colour source.
    /// </summary>
    private static readonly KeyValuePair<string, string>[] NamedColors =
    {
        new(UiStrings.YN(), UiStrings.Ql()),   new(UiStrings.YT(), UiStrings.QQ()),
        new(UiStrings.Yt(), UiStrings.QO()),   new(UiStrings.YU(), UiStrings.Qr()),
        new(UiStrings.Yu(), UiStrings.Qs()),   new(UiStrings.YV(), UiStrings.QP()),
        new(UiStrings.Yv(), UiStrings.QM()),   new(UiStrings.YW(), UiStrings.Qm()),
        new(UiStrings.Yw(), UiStrings.Qt()),   new(UiStrings.YX(), UiStrings.QV()),
        new(UiStrings.Yx(), UiStrings.YY()),   new(UiStrings.Yy(), UiStrings.YZ()),
        new(UiStrings.Yz(), UiStrings.yA()),
    };

    protected override Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var app = commandData.Application;
        var ActiveUiDocument = app.ActiveUIDocument;
        Document? CurrentDocument = ActiveUiDocument?.Document;
        View? ActiveView = CurrentDocument?.ActiveView;

        // Stops before any dialog when there is no document, or when the view is a template, a
        // schedule, a sheet, or reports that it does not allow graphic overrides.
        if (CurrentDocument == null || ActiveView == null || ActiveView.IsTemplate || !ActiveView.AreGraphicsOverridesAllowed()
            || ActiveView.ViewType == ViewType.Schedule || ActiveView.ViewType == ViewType.DrawingSheet)
        {
            TaskDialog.Show(UiStrings.Mo(), UiStrings.YI());
            return Result.Cancelled;
        }

        var d = new BetaDialog(UiStrings.Mo(), UiStrings.Yi(), UiStrings.Rb(), UiStrings.BN(), app.MainWindowHandle);
        d.AddSection(UiStrings.XP());
        var ColourModeCombo = d.Combo(UiStrings.XP(), UiStrings.Xp());
        ColourModeCombo.SetItems(new object[] { UiStrings.YJ(), UiStrings.Yj(), UiStrings.YK() }, UiStrings.YJ());
        d.AddRow(ColourModeCombo);

        d.AddSection(UiStrings.Yk());
        var ColourSourceCombo = d.Combo(UiStrings.Yk(), UiStrings.YL());
        // The named colours come first, followed by Yl (a new random colour for each element), YM
        // (one random colour for all) and Ym (custom RGB from the three number fields).
        ColourSourceCombo.SetItems(NamedColors.Select(s => (object) s.Key).Concat(new[] { UiStrings.Yl(), UiStrings.YM(), UiStrings.Ym() }).ToList(), UiStrings.YN());
        var ColourSwatch = new Border
        {
            Width = 26, Height = 22, CornerRadius = new CornerRadius(2), BorderThickness = new Thickness(1),
            BorderBrush = BetaDialog.FieldLine, VerticalAlignment = VerticalAlignment.Center,
        };
        // The RGB defaults of 255, 128 and 0 only count when the Ym entry is selected;
        // RefreshAction disables the fields otherwise.
        var RedField = d.Number(UiStrings.fp(), null, 255, UiStrings.IF());
        var GreenField = d.Number(UiStrings.rT(), null, 128, UiStrings.ne());
        var BlueField = d.Number(UiStrings.FU(), null, 0, UiStrings.FT());
        d.AddRow(ColourSourceCombo);
        d.AddRow(RedField, GreenField, BlueField);
        var swatchRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, -8, 0, 4) };
        swatchRow.Children.Add(ColourSwatch);
        var ColourLabel = new TextBlock { Foreground = BetaDialog.Muted, FontSize = 11.5, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        swatchRow.Children.Add(ColourLabel);
        d.AddElement(swatchRow);

        var ApplyLinesCheck = d.AddCheck(UiStrings.sU(), UiStrings.su(), true);
        d.AddHint(UiStrings.Yn());

        // Any mode other than YJ is treated as a reset, which disables the colour controls and
        // shows a white swatch; in the YK whole-view mode the label also names the active view.
        Action RefreshAction = () =>
        {
            var isReset = ColourModeCombo.SelectedText != UiStrings.YJ();
            var scheme = ColourSourceCombo.SelectedText;

            ColourSourceCombo.Root.IsEnabled = !isReset;
            ApplyLinesCheck.IsEnabled = !isReset;
            var customEnabled = !isReset && scheme == UiStrings.Ym();
            RedField.Root.IsEnabled = GreenField.Root.IsEnabled = BlueField.Root.IsEnabled = customEnabled;

            // Random sources give null here, so the gradient brush stands for a colour that is not
            // fixed yet.
            var preview = isReset ? null : TryNamedColor(scheme, RedField, GreenField, BlueField);
            ColourSwatch.Background = preview.HasValue
                ? new SolidColorBrush(preview.Value)
                : new LinearGradientBrush(Colors.Gold, Colors.MediumPurple, 0);
            if (isReset)
            {
                ColourSwatch.Background = Brushes.White;
                ColourLabel.Text = ColourModeCombo.SelectedText == UiStrings.YK() ? UiStrings.aDg() + ActiveView!.Name + UiStrings.aDH() : UiStrings.aDG();
            }
            else if (scheme == UiStrings.YM())
            {
                ColourLabel.Text = UiStrings.aDI();
            }
            else if (scheme == UiStrings.Yl())
            {
                ColourLabel.Text = UiStrings.aDh();
            }
            else
            {
                ColourLabel.Text = preview.HasValue ? UiStrings.aDi() + preview.Value.R + UiStrings.ct() + preview.Value.G + UiStrings.ct() + preview.Value.B : UiStrings.Cb();
            }
        };
        ColourModeCombo.Box.SelectionChanged += (_, _) => RefreshAction();
        ColourSourceCombo.Box.SelectionChanged += (_, _) => RefreshAction();
        RedField.Box.TextChanged += (_, _) => RefreshAction();
        GreenField.Box.TextChanged += (_, _) => RefreshAction();
        BlueField.Box.TextChanged += (_, _) => RefreshAction();
        // Run once so the enabled states and preview match the defaults before the dialog opens.
        RefreshAction();

        if (!d.ShowModal()) return Result.Cancelled;

        // Whole-view reset: every non-type element the view collector returns is checked, and only
        // those that already have some override are cleared, so removed counts real changes.
        if (ColourModeCombo.SelectedText == UiStrings.YK())
        {
            var removed = 0;
            using (var t = new Transaction(CurrentDocument, UiStrings.YO()))
            {
                t.Start();
                var clear = new OverrideGraphicSettings();
                var elementIds = new FilteredElementCollector(CurrentDocument, ActiveView.Id).WhereElementIsNotElementType().ToElementIds();
                foreach (var id in elementIds)
                {
                    // An element that throws is skipped and the loop carries on with the rest.
                    try
                    {
                        var existing = ActiveView.GetElementOverrides(id);
                        if (!HasAnyGraphicOverride(existing)) continue;
                        ActiveView.SetElementOverrides(id, clear);
                        removed++;
                    }
                    catch
                    {
                        // element type or category may reject overrides — skip silently
                    }
                }
                // With nothing cleared, the transaction is rolled back instead of committed.
                if (removed > 0) t.Commit();
                else t.RollBack();
            }
            Toast.Show(app.MainWindowHandle, UiStrings.Mo(),
                removed > 0
                    ? UiStrings.YP() + removed + UiStrings.Yp() + (removed == 1 ? UiStrings.Cb() : UiStrings.DZ()) + UiStrings.hp() + ActiveView.Name + UiStrings.ci()
                    : UiStrings.Yo() + ActiveView.Name + UiStrings.ci(), Toast.Kind.Success, null);
            // Cancelled is returned when the view had nothing to clear.
            return removed > 0 ? Result.Succeeded : Result.Cancelled;
        }

        // The Yj mode applies an empty OverrideGraphicSettings to each chosen element, which
        // removes its colour.
        var reset = ColourModeCombo.SelectedText == UiStrings.Yj();
        var namedChoice = ColourSourceCombo.SelectedText;
        var randomEach = !reset && namedChoice == UiStrings.Yl();
        var ColourLines = ApplyLinesCheck.IsChecked.GetValueOrDefault();
        // This is the first solid fill pattern in the document; when there is none, PatternId is
        // null and BuildOverrides sets only the colours.
        var PatternId = new FilteredElementCollector(CurrentDocument).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>().FirstOrDefault(fp => fp.GetFillPattern().IsSolidFill)?.Id;
        var RandomSource = new Random();
        // This stays null only in random-each mode, where TryApplyOverride builds a fresh random
        // colour for every element. YM draws one random colour here, shared by all elements, and a
        // failed named lookup falls back to red.
        OverrideGraphicSettings? OverrideSettings = null;
        if (reset)
        {
            OverrideSettings = new OverrideGraphicSettings();
        }
        else if (!randomEach)
        {
            var c = namedChoice == UiStrings.YM()
                ? RandomColor(RandomSource)
                : TryNamedColor(namedChoice, RedField, GreenField, BlueField) ?? Colors.Red;
            OverrideSettings = BuildOverrides(c, PatternId, ColourLines);
        }

        var applied = 0;
        var skipped = 0;
        // Duplicate preselected ids are dropped by their string form. Picked ids are added but not
        // checked, so clicking an element again applies the settings again, with a new colour in
        // random-each mode.
        var seenIds = new HashSet<string>();

        // One transaction per element means a rejected element rolls back on its own and returns
        // false, while earlier ones stay applied. The view is refreshed after each commit so the
        // colour appears before the next pick, and refresh errors are ignored.
        bool TryApplyOverride(ElementId id)
        {
            using var t = new Transaction(CurrentDocument, UiStrings.Mo());
            t.Start();
            try
            {
                ActiveView.SetElementOverrides(id, OverrideSettings ?? BuildOverrides(RandomColor(RandomSource), PatternId, ColourLines));
                t.Commit();
            }
            catch
            {
                t.RollBack();
                return false;
            }
            try { ActiveUiDocument!.RefreshActiveView(); } catch { }
            return true;
        }

        // The group collects the per-element transactions; Assimilate merges them into a single
        // undo entry when at least one applied, otherwise all are rolled back.
        using var group = new TransactionGroup(CurrentDocument, UiStrings.YQ());
        group.Start();

        foreach (var id in ActiveUiDocument!.Selection.GetElementIds().ToList())
        {
            if (!seenIds.Add(id.ToString())) continue;
            if (TryApplyOverride(id)) applied++; else skipped++;
        }
        BetaBusy.Stop();

        var prompt = reset ? UiStrings.YR() : UiStrings.Yq();
        // Picking repeats until the user cancels or the pick throws for any other reason; when
        // TestHooks.Active is set, only the preselection is processed.
        while (!TestHooks.Active)
        {
            Reference? picked;
            try
            {
                picked = ActiveUiDocument!.Selection.PickObject(ObjectType.Element, prompt);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                break;
            }
            catch
            {
                break;
            }

            if (picked == null) break;
            seenIds.Add(picked.ElementId.ToString());
            if (TryApplyOverride(picked.ElementId)) applied++; else skipped++;
        }

        if (applied > 0) group.Assimilate();
        else group.RollBack();

        // With nothing preselected and nothing picked, the command ends as Cancelled and shows no
        // toast.
        if (applied == 0 && skipped == 0) return Result.Cancelled;

        // The Yr text is added only in random-each mode; the singular or plural suffix depends on
        // whether applied is 1.
        var summary = reset
            ? UiStrings.YS() + applied + UiStrings.oD() + (applied == 1 ? UiStrings.Cb() : UiStrings.DZ()) + UiStrings.hp() + ActiveView.Name + UiStrings.ci()
            : UiStrings.TA() + applied + UiStrings.oD() + (applied == 1 ? UiStrings.Cb() : UiStrings.DZ()) + (randomEach ? UiStrings.Yr() : UiStrings.Cb()) + UiStrings.hp() + ActiveView.Name + UiStrings.ci();
        var notes = new List<string>();
        if (skipped > 0) notes.Add(skipped + UiStrings.Ys());
        Toast.Report(app.MainWindowHandle, UiStrings.Mo(), summary, notes, UiStrings.rk(), null);
        return Result.Succeeded;
    }

    /// <summary>
    /// A named key is checked first; Ym reads the clamped fields, and the random entries or any
    /// other text return null. Example: fields 300, -5 and 127.6 give 255, 0 and 128.
    /// </summary>
    private static Color? TryNamedColor(string named, NumberField rf, NumberField gf, NumberField bf)
    {
        foreach (var entry in NamedColors)
            if (entry.Key == named)
                return (Color) ColorConverter.ConvertFromString(entry.Value);
        if (named == UiStrings.Ym())
            return Color.FromRgb(ClampByte(rf), ClampByte(gf), ClampByte(bf));
        return null;
    }

    /// <summary>
    /// A field that does not parse gives 0. Math.Round uses banker's rounding here, so 127.5
    /// becomes 128 and 128.5 also becomes 128 before clamping to 0–255.
    /// </summary>
    private static byte ClampByte(NumberField field)
    {
        if (!field.TryGet(out var v)) return 0;
        return (byte) Math.Max(0, Math.Min(255, Math.Round(v)));
    }

    /// <summary>
    /// This is an HSV-to-RGB conversion with saturation in [0.55, 0.9) and value in [0.7, 0.95),
    /// which keeps out greys and very dark colours. Example: hue 90, s 0.8, v 0.9 gives chroma
    /// 0.72, x 0.36 and match 0.18, so RGB is (137, 229, 45), because the byte casts truncate.
    /// </summary>
    private static Color RandomColor(Random rng)
    {
        var hue = rng.NextDouble() * 360.0;
        var saturation = 0.55 + rng.NextDouble() * 0.35;
        var value = 0.7 + rng.NextDouble() * 0.25;
        var chroma = value * saturation;
        var x = chroma * (1 - Math.Abs((hue / 60.0) % 2 - 1));
        var match = value - chroma;
        double r1 = 0, g1 = 0, b1 = 0;
        switch (hue)
        {
            case < 60: r1 = chroma; g1 = x; break;
            case < 120: r1 = x; g1 = chroma; break;
            case < 180: g1 = chroma; b1 = x; break;
            case < 240: g1 = x; b1 = chroma; break;
            case < 300: r1 = x; b1 = chroma; break;
            default: r1 = chroma; b1 = x; break;
        }
        return Color.FromRgb((byte) ((r1 + match) * 255), (byte) ((g1 + match) * 255), (byte) ((b1 + match) * 255));
    }

    /// <summary>
    /// True when any colour, fill or line pattern, line weight, transparency or halftone is set.
    /// The whole-view reset uses it to skip elements whose overrides are already empty.
    /// </summary>
    private static bool HasAnyGraphicOverride(OverrideGraphicSettings o) =>
        o.ProjectionLineColor.IsValid || o.CutLineColor.IsValid
        || o.SurfaceForegroundPatternColor.IsValid || o.CutForegroundPatternColor.IsValid
        || o.SurfaceBackgroundPatternColor.IsValid || o.CutBackgroundPatternColor.IsValid
        || o.SurfaceForegroundPatternId != ElementId.InvalidElementId
        || o.CutForegroundPatternId != ElementId.InvalidElementId
        || o.SurfaceBackgroundPatternId != ElementId.InvalidElementId
        || o.CutBackgroundPatternId != ElementId.InvalidElementId
        || o.ProjectionLinePatternId != ElementId.InvalidElementId
        || o.CutLinePatternId != ElementId.InvalidElementId
        || o.ProjectionLineWeight != OverrideGraphicSettings.InvalidPenNumber
        || o.CutLineWeight != OverrideGraphicSettings.InvalidPenNumber
        || o.Transparency > 0
        || o.Halftone;

    /// <summary>
    /// The surface and cut foreground pattern colours are always set. Projection and cut line
    /// colours are set only when the lines option is ticked, and the solid pattern only when one
    /// was found.
    /// </summary>
    private static OverrideGraphicSettings BuildOverrides(Color c, ElementId? fillId, bool colourProjectionLines)
    {
        var color = new Autodesk.Revit.DB.Color(c.R, c.G, c.B);
        var ogs = new OverrideGraphicSettings();
        if (colourProjectionLines)
        {
            ogs.SetProjectionLineColor(color);
            ogs.SetCutLineColor(color);
        }
        ogs.SetSurfaceForegroundPatternColor(color);
        ogs.SetCutForegroundPatternColor(color);
        if (fillId != null)
        {
            ogs.SetSurfaceForegroundPatternId(fillId);
            ogs.SetCutForegroundPatternId(fillId);
        }
        return ogs;
    }
}
