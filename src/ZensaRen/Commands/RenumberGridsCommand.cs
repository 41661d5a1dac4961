/*
 * Renumbers the straight Revit grids of the active project from options picked in a modal dialog.
 * Compute sorts the grids into direction groups. It labels the largest near-horizontal group and
 * the largest near-vertical group as two ordered sequences, and gives each remaining direction its
 * own series or a single-grid label. The dialog hint recomputes that plan after every option
 * change. After confirmation the plan is applied in one transaction in three passes (temporary
 * names, parking of outside grids that hold wanted names, then final names), and any collected
 * error rolls the whole transaction back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZensaRen.Ui;
using Grid = Autodesk.Revit.DB.Grid;
using UiStrings = Localization.UiStrings;

namespace ZensaRen.Commands;

/// <summary>
/// Manual mode lets the command open, commit or roll back its own transaction below.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class RenumberGridsCommand : LicensedCommand
{
    const string TitleRu = "RenumberGrids";
    const string OptLatin = "Letters  A, B, C";
    const string OptDigits = "Numbers  1, 2, 3";
    const string AxisSeries = "Own series per direction (W1…, R1…)";
    const string AxisNearest = "With the nearest direction (older behaviour)";

    // Grids whose directions differ by no more than this many degrees form one direction group.
    const double AxisToleranceDegrees = 0.5;

    protected override Result ExecuteLicensed(ExternalCommandData commandData, ref string message,
        ElementSet elements)
    {
        var uiApp = commandData.Application;
        UIDocument? uiDoc = uiApp.ActiveUIDocument;
        Document? doc = uiDoc?.Document;
        if (doc == null || doc.IsFamilyDocument)
        {
            TaskDialog.Show(UiStrings.Q(), UiStrings.RA());
            return Result.Cancelled;
        }

        var AllGrids = new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>().ToList();
        if (AllGrids.Count == 0)
        {
            TaskDialog.Show(UiStrings.Q(), UiStrings.ZP());
            return Result.Cancelled;
        }

        // uiDoc cannot be null here, because doc was read from it and checked above.
        var SelectionIds = new HashSet<ElementId>(uiDoc!.Selection.GetElementIds());
        var selectedGrids = AllGrids.Where(g => SelectionIds.Contains(g.Id)).ToList();

        var dialog = new BetaDialog(UiStrings.Q(), UiStrings.Zp(), UiStrings.ZQ(),
            UiStrings.p(), uiApp.MainWindowHandle);

        dialog.AddSection(UiStrings.Zq());
        // The primary group gets letters while the first X-style item is selected; picking the
        // second Y item reverses its order.
        var XStyleCombo = dialog.Combo(UiStrings.ZR(), UiStrings.Zr());
        XStyleCombo.SetItems(new object[] { UiStrings.ZS(), UiStrings.Zs() }, UiStrings.ZS());
        var YStyleCombo = dialog.Combo(UiStrings.qB(), UiStrings.ZT());
        YStyleCombo.SetItems(new object[] { UiStrings.Zt(), UiStrings.ZU() }, UiStrings.Zt());
        dialog.AddRow(XStyleCombo, YStyleCombo);

        dialog.AddSection(UiStrings.Zu());
        // Same pair for the secondary group, but its style items are listed in reverse order, so
        // its default is the non-letter style.
        var PerpStyleCombo = dialog.Combo(UiStrings.ZR(), UiStrings.ZV());
        PerpStyleCombo.SetItems(new object[] { UiStrings.Zs(), UiStrings.ZS() }, UiStrings.Zs());
        var PerpOrderCombo = dialog.Combo(UiStrings.qB(), UiStrings.Zv());
        PerpOrderCombo.SetItems(new object[] { UiStrings.ZW(), UiStrings.Zw() }, UiStrings.ZW());
        dialog.AddRow(PerpStyleCombo, PerpOrderCombo);

        dialog.AddSection(UiStrings.RN());
        // Any choice other than the second item switches Label to the alternate alphabet, so the
        // default uses it.
        var ExtraStyleCombo = dialog.Combo(UiStrings.ZX(), UiStrings.Zx());
        ExtraStyleCombo.SetItems(new object[] { UiStrings.ZY(), UiStrings.Zy() }, UiStrings.ZY());
        dialog.AddRow(ExtraStyleCombo);

        var OwnSeriesCheck = dialog.AddCheck(UiStrings.ZZ(), UiStrings.Zz(), true);

        // Offered only when grids are selected; ticking it limits the plan to those grids instead
        // of every grid in the project.
        CheckBox? IncludeSelectedCheck = null;
        if (selectedGrids.Count > 0)
            IncludeSelectedCheck = dialog.AddCheck(UiStrings.zA() + selectedGrids.Count + UiStrings.za(),
                UiStrings.zB(), false);

        var HintText = dialog.AddHint(UiStrings.Cb());

        // Reads the controls afresh on each call, so the hint preview and the final plan come from
        // the same code and the current choices.
        Func<RenumberPlan> GetPlan = () =>
        {
            List<Grid> orientedPool = IncludeSelectedCheck?.IsChecked == true ? selectedGrids : AllGrids;
            return Compute(orientedPool,
                XStyleCombo.SelectedText == UiStrings.ZS(),
                YStyleCombo.SelectedText == UiStrings.ZU(),
                PerpStyleCombo.SelectedText == UiStrings.ZS(),
                PerpOrderCombo.SelectedText == UiStrings.Zw(),
                ExtraStyleCombo.SelectedText != UiStrings.Zy(),
                OwnSeriesCheck.IsChecked == true);
        };
        Action Refresh = () => HintText.Text = Summarize(GetPlan());

        foreach (ComboField f in new[] { XStyleCombo, YStyleCombo, PerpStyleCombo, PerpOrderCombo, ExtraStyleCombo })
            f.Box.SelectionChanged += (_, _) => Refresh();
        OwnSeriesCheck.Click += (_, _) => Refresh();
        if (IncludeSelectedCheck != null)
            IncludeSelectedCheck.Click += (_, _) => Refresh();
        // Fills the hint once before the dialog opens, since no change event has fired yet.
        Refresh();

        if (!dialog.ShowModal()) return Result.Cancelled;

        RenumberPlan plan = GetPlan();
        // Grids whose label already equals their name are dropped, so renamed counts only real
        // changes.
        var mapping = plan.AllEntries().Where(kv => kv.Key.Name != kv.Value).ToList();

        var errors = new List<string>();
        var moved = new List<string>();
        int renamed = 0;
        using (var tx = new Transaction(doc, UiStrings.zb()))
        {
            tx.Start();

            // Every changed grid first takes a temporary name, so swaps such as A to B and B to A
            // succeed in the final pass. The tick count differs per run, and the index suffix
            // keeps the temporary names apart from each other.
            string tempPrefix = UiStrings.zC() + DateTime.Now.Ticks + UiStrings.tn();
            BetaBusy.Total(mapping.Count);
            for (int i = 0; i < mapping.Count; i++)
            {
                BetaBusy.Step();
                try { mapping[i].Key.Name = tempPrefix + i; }
                catch (Exception ex) { errors.Add(mapping[i].Key.Name + UiStrings.zc() + ex.Message); }
            }

            // A grid outside the processed set that holds a name taken by the renaming would make
            // the Revit rename throw; park it out of the way.
            var NewNames = new HashSet<string>(mapping.Select(kv => kv.Value));
            // Holds every planned grid, unchanged ones included, so a planned grid that keeps its
            // name is never parked.
            var SelectedIds = new HashSet<ElementId>(plan.AllEntries().Select(kv => kv.Key.Id));
            var occupied = new HashSet<string>(AllGrids.Select(g => g.Name));
            foreach (Grid g in AllGrids.Where(g => !SelectedIds.Contains(g.Id) && NewNames.Contains(g.Name)))
            {
                string originalName = g.Name;
                string aside = originalName + UiStrings.Gp();
                // Suffixes are appended until the name matches neither an existing grid nor any
                // target name; occupied is updated so two parked grids cannot end on the same
                // name.
                while (occupied.Contains(aside) || NewNames.Contains(aside))
                    aside += UiStrings.Gp();
                try
                {
                    g.Name = aside;
                    occupied.Add(aside);
                    // The note differs for curved grids, which Compute never labels but which can
                    // still hold a wanted name.
                    moved.Add(originalName + UiStrings.gW() + aside
                        + (g.Curve is Line ? UiStrings.Cb() : UiStrings.zD()));
                }
                catch (Exception ex) { errors.Add(originalName + UiStrings.dy() + ex.Message); }
            }

            foreach (KeyValuePair<Grid, string> assignment in mapping)
            {
                try { assignment.Key.Name = assignment.Value; renamed++; }
                catch (Exception ex) { errors.Add(assignment.Value + UiStrings.dy() + ex.Message); }
            }

            // One failure in any pass undoes every pass, parking included, and the toast lists all
            // collected messages.
            if (errors.Count > 0) { tx.RollBack(); BetaToast.Show(uiApp.MainWindowHandle, UiStrings.Q(), UiStrings.zd(), BetaToast.Kind.Error, errors); return Result.Failed; }
            tx.Commit();
        }

        // The heading line goes first so the warning list reads as header plus entries.
        if (moved.Count > 0) moved.Insert(0, UiStrings.zE());
        BetaToast.Show(uiApp.MainWindowHandle, UiStrings.Q(),
            renamed == 0 ? UiStrings.zF() : UiStrings.jY() + renamed + UiStrings.ze() + Summarize(plan),
            moved.Count > 0 ? BetaToast.Kind.Warning : BetaToast.Kind.Success,
            moved.Count > 0 ? moved : null);
        return Result.Succeeded;
    }

    /// <summary>
    /// Builds labels without changing the model, which lets the dialog call it on every change.
    /// NegateY reverses the primary order, and NegateX reverses the secondary order.
    /// </summary>
    internal static RenumberPlan Compute(List<Grid> pool, bool primaryLetters, bool NegateY, bool secondaryLetters,
        bool NegateX, bool altAlphabet, bool ownSeries = true)
    {
        var p = new RenumberPlan();
        var lines = new List<Grid>();
        foreach (Grid g in pool)
        {
            if (g.Curve is Line) lines.Add(g);
            else p.SkippedCount++;
        }

        var groups = new List<DirectionGroup>();
        // Grids arrive in ascending angle, so a group's Angle is its first, smallest member, and
        // later grids join only if they are within tolerance of that value. For example, 0.0, 0.4
        // and 0.8 degrees give the groups {0.0, 0.4} and {0.8}.
        foreach (Grid g in lines.OrderBy(DirectionAngle))
        {
            double Angle = DirectionAngle(g);
            DirectionGroup? group = groups.FirstOrDefault(x => x.AngleDifference(Angle) <= AxisToleranceDegrees);
            if (group == null)
            {
                group = new DirectionGroup { Angle = Angle };
                groups.Add(group);
            }
            group.Grids.Add(g);
        }

        // Primary needs strictly under 45 degrees from the X axis, with the most grids winning and
        // ties going to the group nearer 0. Secondary allows up to 45 degrees from 90, so a group
        // at exactly 45 degrees can only become secondary.
        DirectionGroup? PrimaryGroup = groups
            .Where(x => x.AngleDifference(0) < 45)
            .OrderByDescending(x => x.Grids.Count)
            .ThenBy(x => x.AngleDifference(0))
            .FirstOrDefault();
        DirectionGroup? SecondaryGroup = groups
            .Where(x => x.AngleDifference(90) <= 45 && x != PrimaryGroup)
            .OrderByDescending(x => x.Grids.Count)
            .ThenBy(x => x.AngleDifference(90))
            .FirstOrDefault();
        var primary = new List<Grid>(PrimaryGroup?.Grids ?? new List<Grid>());
        var secondary = new List<Grid>(SecondaryGroup?.Grids ?? new List<Grid>());
        var rest = groups.Where(x => x != PrimaryGroup && x != SecondaryGroup).ToList();
        // With own series off, every other direction is merged into whichever axis it is nearer,
        // and no series or single labels are produced.
        if (!ownSeries)
        {
            foreach (DirectionGroup x in rest)
                (x.AngleDifference(0) < 45 ? primary : secondary).AddRange(x.Grids);
            rest.Clear();
        }

        // Near-horizontal grids are spaced along Y and near-vertical ones along X. Each list is
        // ordered by that midpoint coordinate, ascending unless its flag negates the key.
        var sortedPrimary = primary.OrderBy(g => Midpoint(g).Y * (NegateY ? -1 : 1)).ToList();
        var sortedSecondary = secondary.OrderBy(g => Midpoint(g).X * (NegateX ? -1 : 1)).ToList();
        for (int i = 0; i < sortedPrimary.Count; i++)
            p.PrimaryLabels.Add(new(sortedPrimary[i], Label(i, primaryLetters, altAlphabet)));
        for (int i = 0; i < sortedSecondary.Count; i++)
            p.SecondaryLabels.Add(new(sortedSecondary[i], Label(i, secondaryLetters, altAlphabet)));

        int seriesN = 0;
        // Only directions with two or more grids get a series. Sorting by angle decides the name
        // each series gets: the first eight come from SeriesLetters, and later ones use a built
        // name with their number.
        foreach (DirectionGroup web in rest.Where(x => x.Grids.Count >= 2).OrderBy(x => x.Angle))
        {
            string series = seriesN < SeriesLetters.Length ? SeriesLetters[seriesN] : UiStrings.rT() + (seriesN + 1) + UiStrings.EV();
            seriesN++;

            double angle = web.Angle * Math.PI / 180;
            // radial is the group direction turned 90 degrees, the axis along which parallel grids
            // are spaced. It is flipped to point toward +X, or toward +Y when it lies on the Y
            // axis, which fixes the numbering direction. At 30 degrees, (-0.5, 0.866) becomes
            // (0.5, -0.866).
            var radial = new XYZ(-Math.Sin(angle), Math.Cos(angle), 0);
            if (radial.X < -1e-9 || (Math.Abs(radial.X) <= 1e-9 && radial.Y < 0)) radial = -radial;
            var ordered = web.Grids.OrderBy(g => Midpoint(g).DotProduct(radial)).ToList();
            for (int i = 0; i < ordered.Count; i++)
                p.GroupLabels.Add(new(ordered[i], series + (i + 1)));

            p.Notes.Add(ordered.Count + UiStrings.zf() + Math.Round(web.Angle)
                + UiStrings.zG() + series + UiStrings.zg() + series + ordered.Count);
        }

        // Lone grids of other directions share one sequence, ordered by midpoint X, then Y.
        var singles = rest.Where(x => x.Grids.Count == 1).Select(x => x.Grids[0])
            .OrderBy(g => Midpoint(g).X).ThenBy(g => Midpoint(g).Y).ToList();
        for (int i = 0; i < singles.Count; i++)
            p.GroupLabels.Add(new(singles[i], UiStrings.fp() + (i + 1)));
        if (singles.Count > 0)
            p.Notes.Add(singles.Count + UiStrings.zH() + (singles.Count > 1 ? UiStrings.zh() + singles.Count : UiStrings.Cb()));
        return p;
    }

    static double DirectionAngle(Grid g)
    {
        XYZ direction = ((Line)g.Curve).Direction;
        double degrees = Math.Atan2(direction.Y, direction.X) * 180 / Math.PI;
        // Folds the atan2 result into [0, 180) so a line and its reversal get the same angle; for
        // example, -90 becomes 90. Values above 179.5 move just below zero so near-horizontal
        // lines sort together, giving a range of (-0.5, 179.5].
        degrees = (degrees % 180 + 180) % 180;
        return degrees > 179.5 ? degrees - 180 : degrees;
    }

    static XYZ Midpoint(Grid g)
    {
        var line = (Line)g.Curve;
        // Casts to Line; Compute passes only grids already checked to be straight.
        return (line.GetEndPoint(0) + line.GetEndPoint(1)) / 2;
    }

    static string Label(int i, bool letters, bool altAlphabet)
    {
        if (!letters) return (i + 1).ToString();
        string alphabet = altAlphabet ? UiStrings.zi() : UiStrings.zI();
        string s = UiStrings.Cb();
        // Letters count like spreadsheet columns. With N letters, 0 to N-1 give one letter, N
        // gives the first letter twice, and N+1 gives the first letter then the second.
        do { s = alphabet[i % alphabet.Length] + s; i = i / alphabet.Length - 1; } while (i >= 0);
        return s;
    }

    static string Summarize(RenumberPlan p) => Summarize(p.PrimaryLabels, UiStrings.zJ()) + UiStrings.bV() +
        Summarize(p.SecondaryLabels, UiStrings.zj()) +
        string.Concat(p.Notes.Select(s => UiStrings.bV() + s)) +
        (p.SkippedCount > 0 ? UiStrings.bV() + p.SkippedCount + UiStrings.zK() : UiStrings.Cb());

    /// <summary>
    /// Describes one label list by its count and its first and last labels, or with a separate text
    /// when the list is empty.
    /// </summary>
    static string Summarize(List<KeyValuePair<Grid, string>> pairs, string m)
        => pairs.Count == 0 ? UiStrings.tx() + m + UiStrings.wn() : pairs.Count + UiStrings.Ej() + m + UiStrings.zk() + pairs[0].Value
        + (pairs.Count > 1 ? UiStrings.zL() + pairs[^1].Value : UiStrings.Cb());

    /// <summary>
    /// Names for the first eight extra-direction series, assigned in ascending angle.
    /// </summary>
    static readonly string[] SeriesLetters =
    {
        UiStrings.FV(), UiStrings.Vr(), UiStrings.VS(), UiStrings.tl(),
        UiStrings.tm(), UiStrings.zl(), UiStrings.zM(), UiStrings.tM()
    };

    internal class RenumberPlan
    {
        public int SkippedCount;

        /// <summary>
        /// The transaction numbers temporary names by position in this sequence after unchanged
        /// names are filtered out.
        /// </summary>
        public IEnumerable<KeyValuePair<Grid, string>> AllEntries()
            => PrimaryLabels.Concat(SecondaryLabels).Concat(GroupLabels);

        public List<KeyValuePair<Grid, string>> PrimaryLabels = new();
        public List<KeyValuePair<Grid, string>> SecondaryLabels = new();
        /// <summary>
        /// Holds both series labels and single-grid labels for directions outside the two main
        /// groups.
        /// </summary>
        public List<KeyValuePair<Grid, string>> GroupLabels = new();
        public List<string> Notes = new();
    }

    class DirectionGroup
    {
        /// <summary>
        /// Degrees, taken from DirectionAngle of the group's first grid.
        /// </summary>
        public double Angle;

        public double AngleDifference(double other)
        {
            // Distance between two undirected angles, in [0, 90]. For Angle -0.2 and 179.9, 180.1
            // % 180 is 0.1, so the two count as parallel.
            double difference = Math.Abs(Angle - other) % 180;
            return Math.Min(difference, 180 - difference);
        }

        public List<Grid> Grids = new();
    }
}
