/*
 * Copies elements tied to one chosen level to other levels inside a single Revit transaction, then
 * moves each copy's level references by the same number of storeys. The covered elements are
 * structural columns, framing, floors, walls, stairs and openings. ExecuteLicensed builds a modal
 * dialog whose refresh and updateTotals handlers call Elements to count candidates per category.
 * After the user confirms, levels that share an elevation are merged into sortedLevels, and the
 * chosen elements are copied vertically onto each target level. Originals pairs each copy with its
 * source so UpdateProperty can move level parameters and restore offsets. HostsCopied skips
 * sources that already have a copy at the target height, and a toast reports the results together
 * with any warnings that were suppressed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using ZensaRen.Infrastructure;
using ZensaRen.Ui;
using Localization;

namespace ZensaRen.Commands;

/// <summary>
/// Manual mode is needed because the command opens, commits or rolls back its own Transaction.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class CopyFloorsCommand : LicensedCommand {
	private const string Name = "Copy Floors";

	/// <summary>
	/// Elevation difference below which two levels count as the same height; used for grouping
	/// levels, for index lookups and for comparing storey heights.
	/// </summary>
	private const double Tolerance = 0.0032808398950131233;

	/// <summary>
	/// Distance below which two bounding-box centres count as the same place, when matching copies
	/// to sources or finding existing copies.
	/// </summary>
	private const double MatchTolerance = 0.06561679790026247;

	/// <summary>
	/// The same strings key the dictionary returned by Elements, and their order matches
	/// categoryCheckBoxes index for index.
	/// </summary>
	private static readonly string[] Categories = new[] { UiStrings.ak(), UiStrings.at(), UiStrings.Bf(), UiStrings.BE(), UiStrings.BH(), UiStrings.RU() };

	/// <summary>
	/// Each entry is a level parameter followed by its offset parameter. Properties takes slices by
	/// position (0–1 columns, 2–3 walls and openings, 4 floors, 5–6 stairs), so reordering changes
	/// which parameters each element gets.
	/// </summary>
	private static readonly BuiltInParameter[][] Pairs = {
		new[] { BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM },
		new[] { BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM },
		new[] { BuiltInParameter.WALL_BASE_CONSTRAINT, BuiltInParameter.WALL_BASE_OFFSET },
		new[] { BuiltInParameter.WALL_HEIGHT_TYPE, BuiltInParameter.WALL_TOP_OFFSET },
		new[] { BuiltInParameter.LEVEL_PARAM, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM },
		new[] { BuiltInParameter.STAIRS_BASE_LEVEL_PARAM, BuiltInParameter.STAIRS_BASE_OFFSET },
		new[] { BuiltInParameter.STAIRS_TOP_LEVEL_PARAM, BuiltInParameter.STAIRS_TOP_OFFSET },
	};

	/// <summary>
	/// Top-level parameters are skipped when updateHosts is unchecked, and only these set
	/// topOutOfRange when they cannot be moved.
	/// </summary>
	private static readonly HashSet<BuiltInParameter> TopLevelParameters = new() {
		BuiltInParameter.FAMILY_TOP_LEVEL_PARAM,
		BuiltInParameter.WALL_HEIGHT_TYPE,
		BuiltInParameter.STAIRS_TOP_LEVEL_PARAM,
	};

	protected override Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements) {
		UIApplication application = commandData.Application;
		Document document = application.ActiveUIDocument?.Document;
		if (document == null || document.IsFamilyDocument) {
			TaskDialog.Show(UiStrings.ub(), UiStrings.RA());
			return Result.Cancelled;
		}

		// Sorted by elevation so the combo, the checklist and the storey index arithmetic all
		// follow storey order.
		List<Level> levels = new FilteredElementCollector(document)
			.OfClass(typeof(Level))
			.Cast<Level>()
			.OrderBy(level => level.Elevation)
			.ToList();
		// Copying needs a source level and at least one other level.
		if (levels.Count < 2) {
			TaskDialog.Show(UiStrings.ub(), UiStrings.uC());
			return Result.Cancelled;
		}

		BetaDialog dialog = new(UiStrings.ub(), UiStrings.uc(), UiStrings.Ci(), UiStrings.Bi(), application.MainWindowHandle);
		dialog.AddSection(UiStrings.Sj());
		ComboField levelCombo = dialog.Combo(UiStrings.uD(), UiStrings.Lh());
		// Preselects the level of the active view, matched by name, when the view has one.
		levelCombo.SetItems(levels.Select(level => (object)new LevelItem { Source = level }), document.ActiveView?.GenLevel?.Name);
		dialog.AddRow(levelCombo);
		TextBlock summaryText = dialog.AddHint(UiStrings.Cb());
		dialog.AddSection(UiStrings.ud());
		UniformGrid categoryGrid = new() { Columns = 3 };
		dialog.AddElement(categoryGrid);
		dialog.AddTo(categoryGrid);
		// Each checkbox index equals its category's index in Categories; updateTotals and the
		// final selection depend on this alignment.
		CheckBox[] categoryCheckBoxes = Categories
			.Select(category => dialog.AddCheck(category, UiStrings.acJ() + category, true))
			.ToArray();
		dialog.AddTo(null);
		dialog.AddSection(UiStrings.uE());
		ChecklistField levelChecklist = dialog.Checklist(UiStrings.Cb(), 150);
		dialog.AddRow(levelChecklist);
		levelChecklist.RequireOne(UiStrings.ue());
		dialog.AddSection(UiStrings.RN());
		CheckBox updateHosts = dialog.AddCheck(UiStrings.uF(), UiStrings.uf(), true);
		CheckBox linkToOriginal = dialog.AddCheck(UiStrings.uG(), UiStrings.ug(), true);
		TextBlock totalText = dialog.AddHint(UiStrings.Cb());
		// Shared by both lambdas; it stays null until refresh finds a selected source level, so
		// updateTotals returns early until then.
		Dictionary<string, List<Element>> categoryElements = null;

		// Collects candidates again for the selected source and rebuilds the target checklist
		// without the source level; every target starts unchecked.
		Action refresh = () => {
			Level source = levelCombo.Selected<LevelItem>()?.Source;
			if (source == null)
				return;
			categoryElements = Elements(document, source, levels);
			summaryText.Text = UiStrings.acj() + string.Join(UiStrings.ct(), Categories.Select(category => categoryElements[category].Count + UiStrings.Ej() + category.ToLowerInvariant())) + UiStrings.ci();
			levelChecklist.Clear();
			foreach (Level level in levels) {
				if (level.Id.Equals(source.Id))
					continue;
				levelChecklist.Add(level.Name, level, null, false, true);
			}
		};

		// The total is the number of checked levels times the elements in the checked categories.
		// For example, 3 levels with 4 floors and 2 walls checked gives 18.
		Action updateTotals = () => {
			if (categoryElements == null)
				return;
			int levelCount = levelChecklist.CheckedTags().Count;
			int items = Categories
				.Where((category, index) => categoryCheckBoxes[index].IsChecked == true)
				.Sum(category => categoryElements[category].Count);
			totalText.Text = levelCount + UiStrings.acK() + (levelCount == 1 ? UiStrings.Cb() : UiStrings.DZ()) + UiStrings.ack() + (levelCount * items).ToString(UiStrings.acL()) + UiStrings.acl();
		};
		levelCombo.Box.SelectionChanged += (sender, args) => {
			refresh();
			updateTotals();
		};
		levelChecklist.Changed += updateTotals;
		foreach (CheckBox checkBox in categoryCheckBoxes) {
			checkBox.Checked += (sender, args) => updateTotals();
			checkBox.Unchecked += (sender, args) => updateTotals();
		}
		// Initial run so the dialog opens with counts for the preselected level.
		refresh();
		updateTotals();
		if (!dialog.ShowModal())
			return Result.Cancelled;

		Level sourceLevel = levelCombo.Selected<LevelItem>().Source;
		// Targets are processed from lowest to highest, whatever order they were checked in.
		List<Level> targetLevels = levelChecklist.CheckedTags().Cast<Level>().OrderBy(level => level.Elevation).ToList();
		List<string> selectedCategories = Categories.Where((name, index) => categoryCheckBoxes[index].IsChecked == true).ToList();
		List<Element> sources = selectedCategories.SelectMany(name => categoryElements[name]).ToList();
		if (sources.Count == 0 || targetLevels.Count == 0) {
			// The reason covers three cases: no category checked, the source has elements only in
			// unchecked categories, or the source level is empty.
			string reason = selectedCategories.Count == 0 ? UiStrings.uH() : Categories.Sum(category => categoryElements[category].Count) > 0 ? UiStrings.uh() + sourceLevel.Name + UiStrings.uI() + string.Join(UiStrings.ct(), Categories.Where(category => categoryElements[category].Count > 0).Select(category => categoryElements[category].Count + UiStrings.Ej() + category.ToLowerInvariant())) + UiStrings.ci() : sourceLevel.Name + UiStrings.ui();
			// Calls Elements once for every other level to list the levels that do contain
			// elements in the checked categories.
			List<string> levelHints = levels
				.Where(level => !level.Id.Equals(sourceLevel.Id))
				.Select(level => (Level: level, Count: Elements(document, level, levels).Where(pair => selectedCategories.Contains(pair.Key)).Sum(pair => pair.Value.Count)))
				.Where(pair => pair.Count > 0)
				.Select(pair => pair.Level.Name + UiStrings.dU() + pair.Count + UiStrings.du())
				.ToList();
			BetaToast.Show(application.MainWindowHandle, UiStrings.ub(), UiStrings.uJ() + reason, BetaToast.Kind.Warning, levelHints.Count > 0 ? new[] { UiStrings.uj() + string.Join(UiStrings.ct(), levelHints) } : null);
			return Result.Cancelled;
		}

		// Ids are compared as strings. The source and target levels are preferred when duplicate
		// elevations are merged below.
		HashSet<string> selectedIdTexts = new(targetLevels.Select(level => level.Id.ToString())) { sourceLevel.Id.ToString() };
		// Levels whose elevations round to the same multiple of Tolerance merge into one entry,
		// keeping a selected level when the group has one. Storey offsets therefore count distinct
		// heights.
		List<Level> sortedLevels = levels
			.GroupBy(level => Math.Round(level.Elevation / Tolerance))
			.Select(group => group.OrderBy(level => selectedIdTexts.Contains(level.Id.ToString()) ? 0 : 1).First())
			.OrderBy(level => level.Elevation)
			.ToList();
		// Finds the position in sortedLevels of the level at the same height, or -1 if there is
		// none.
		Func<Level, int> srcIdx = level => sortedLevels.FindIndex(other => Math.Abs(other.Elevation - level.Elevation) < Tolerance);
		int srcPos = srcIdx(sourceLevel);
		int created = 0;
		int linked = 0;
		List<string> messages = new(), summary = new();

		using (BetaProgress progress = new(application.MainWindowHandle, UiStrings.ub(), targetLevels.Count, 700))
		using (Transaction transaction = new(document, UiStrings.uK())) {
			transaction.Start();
			// Collects warnings raised in the transaction; the first five distinct ones are
			// reported after commit.
			WarningSwallower warnings = WarningSwallower.Attach(transaction);
			foreach (Level level in targetLevels) {
				// A false result from Step means the user cancelled; the loop stops and the check
				// after it rolls back the whole transaction.
				if (!progress.Step(UiStrings.uk() + level.Name))
					break;
				// Storey offset from source to target in sortedLevels. For example, a source at
				// index 1 and a target at index 4 give 3, which UpdateProperty adds to each
				// referenced level's position.
				int copyIdx = srcIdx(level) - srcPos;
				double move = level.Elevation - sourceLevel.Elevation;
				// A fresh list for each target, so elements removed for one level are still copied
				// to the others.
				List<Element> items = sources.ToList();
				// Stairs are dropped for this target when its storey height differs from the
				// source storey by more than Tolerance, or when no level lies above it; each
				// dropped stair adds a message.
				foreach (Element element in items.Where(element => element is Stairs).ToList()) {
					double current = StoreyHeight(sortedLevels, srcPos);
					double target = StoreyHeight(sortedLevels, srcPos + copyIdx);
					if (double.IsNaN(target) || Math.Abs(current - target) > Tolerance) {
						items.Remove(element);
						messages.Add(level.Name + UiStrings.uL() + sourceLevel.Name + UiStrings.ci());
					}
				}

				// Sources that already have a same-type element at the moved position are counted
				// as linked and not copied again.
				if (linkToOriginal.IsChecked == true) {
					HashSet<ElementId> linkedHosts = HostsCopied(document, items, move);
					int linkable = items.Count;
					items = items.Where(element => !linkedHosts.Contains(element.Id)).ToList();
					linked += linkable - items.Count;
				}

				if (items.Count == 0)
					continue;

				ICollection<ElementId> copiedIds;
				try {
					// A single CopyElements call copies all items. A failure skips only this
					// target, and copies made for earlier targets stay in the transaction.
					copiedIds = ElementTransformUtils.CopyElements(document, items.Select(element => element.Id).ToList(), new XYZ(0, 0, move));
				} catch (Exception ex) {
					messages.Add(level.Name + UiStrings.dy() + ex.Message);
					continue;
				}

				bool topOutOfRange = false;
				// The returned ids carry no pairing, so copies are matched back to sources by type
				// and position.
				Dictionary<ElementId, Element> originals = Originals(document, items, copiedIds, move);
				foreach (ElementId id in copiedIds) {
					Element copy = document.GetElement(id);
					if (copy == null || !originals.TryGetValue(id, out Element original))
						continue;
					// Structural framing uses its reference level and carries both end elevation
					// offsets from the original.
					if (copy is FamilyInstance && (copy.Category?.Id.Equals(new ElementId(BuiltInCategory.OST_StructuralFraming)) ?? false)) {
						UpdateProperty(document, original, copy, BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM, BuiltInParameter.STRUCTURAL_BEAM_END0_ELEVATION, sortedLevels, copyIdx, BuiltInParameter.STRUCTURAL_BEAM_END1_ELEVATION);
						continue;
					}
					foreach (BuiltInParameter[] names in Properties(copy)) {
						bool required = TopLevelParameters.Contains(names[0]);
						// With updateHosts unchecked, top-level parameters keep whatever the copy
						// holds.
						if (updateHosts.IsChecked != true && required)
							continue;
						// UpdateProperty returns false only when the shifted level index falls
						// outside sortedLevels, and only a top-level parameter marks the level as
						// out of range.
						if (!UpdateProperty(document, original, copy, names[0], names[1], sortedLevels, copyIdx) && required)
							topOutOfRange = true;
					}
				}

				// Counts every copied id, including copies that could not be matched to an
				// original.
				created += copiedIds.Count;
				summary.Add(level.Name + UiStrings.dy() + copiedIds.Count + UiStrings.ul() + (topOutOfRange ? UiStrings.uM() : UiStrings.Cb()) + UiStrings.ci());
			}
			// Cancelling discards the copies made for every level, not only the current one.
			if (progress.Cancelled) {
				transaction.RollBack();
				BetaToast.Show(application.MainWindowHandle, UiStrings.ub(), UiStrings.rF(), BetaToast.Kind.Warning, null);
				return Result.Cancelled;
			}
			transaction.Commit();
			foreach (string text in warnings.Messages.Distinct().Take(5))
				messages.Add(UiStrings.rl() + text);
		}
		if (linked > 0)
			summary.Add(linked + UiStrings.um());
		string headline = UiStrings.uN() + created + UiStrings.oD() + (created == 1 ? UiStrings.Cb() : UiStrings.DZ()) + UiStrings.un() + sourceLevel.Name + UiStrings.tG() + targetLevels.Count + UiStrings.uO() + (targetLevels.Count == 1 ? UiStrings.Cb() : UiStrings.DZ()) + UiStrings.ci();
		if (messages.Count == 0) {
			BetaToast.Show(application.MainWindowHandle, UiStrings.ub(), headline, BetaToast.Kind.Success, summary);
		} else {
			BetaToast.Report(application.MainWindowHandle, UiStrings.ub(), headline, messages.Concat(summary).ToList(), UiStrings.rk(), null);
		}
		// Failed when nothing was copied, for example when every element was already linked.
		return created > 0 ? Result.Succeeded : Result.Failed;
	}

	/// <summary>
	/// Returns the elements for each category key whose level is the source or any level within
	/// Tolerance of its elevation. Columns are tested by base level, framing by reference level or
	/// LevelId, floors by LevelId, walls by base constraint and stairs by base level. Openings are
	/// included when their host is a collected floor or their base constraint is on the level.
	/// </summary>
	private static Dictionary<string, List<Element>> Elements(Document document, Level source, List<Level> levels) {
		HashSet<string> levelIds = new(levels.Where(level => Math.Abs(level.Elevation - source.Elevation) < Tolerance).Select(level => level.Id.ToString())) { source.Id.ToString() };
		bool OnLevel(ElementId id) => id != null && levelIds.Contains(id.ToString());
		bool OnLevelParameter(Element element, BuiltInParameter parameter) => OnLevel(element.get_Parameter(parameter)?.AsElementId());
		Dictionary<string, List<Element>> result = new();
		result[UiStrings.ak()] = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_StructuralColumns).WhereElementIsNotElementType()
			.Where(column => OnLevelParameter(column, BuiltInParameter.FAMILY_BASE_LEVEL_PARAM)).ToList();
		result[UiStrings.at()] = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_StructuralFraming).OfClass(typeof(FamilyInstance))
			.Where(beam => OnLevelParameter(beam, BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM) || OnLevel(beam.LevelId)).ToList();
		result[UiStrings.Bf()] = new FilteredElementCollector(document).OfClass(typeof(Floor)).Where(floor => OnLevel(floor.LevelId)).ToList();
		result[UiStrings.BE()] = new FilteredElementCollector(document).OfClass(typeof(Wall)).Where(wall => OnLevelParameter(wall, BuiltInParameter.WALL_BASE_CONSTRAINT)).ToList();
		result[UiStrings.BH()] = new FilteredElementCollector(document).OfClass(typeof(Stairs)).Where(stairs => OnLevelParameter(stairs, BuiltInParameter.STAIRS_BASE_LEVEL_PARAM)).ToList();
		// Openings depend on the floor list, so floors must be collected first.
		HashSet<string> hostIds = new(result[UiStrings.Bf()].Select(host => host.Id.ToString()));
		result[UiStrings.RU()] = new FilteredElementCollector(document).OfClass(typeof(Opening)).Cast<Opening>()
			.Where(opening => opening.Host != null && hostIds.Contains(opening.Host.Id.ToString()) || OnLevelParameter(opening, BuiltInParameter.WALL_BASE_CONSTRAINT)).Cast<Element>().ToList();
		return result;
	}

	/// <summary>
	/// Picks the level and offset pairs for the copy's kind; any other element gets none and keeps
	/// its copied values.
	/// </summary>
	private static IEnumerable<BuiltInParameter[]> Properties(Element copy) {
		if (copy is Floor)
			return Pairs.Skip(4).Take(1);
		if (copy is Wall || copy is Opening)
			return Pairs.Skip(2).Take(2);
		if (copy is Stairs)
			return Pairs.Skip(5).Take(2);
		if (copy is FamilyInstance && copy.Category?.Id.Equals(new ElementId(BuiltInCategory.OST_StructuralColumns)) == true)
			return Pairs.Take(2);
		return Enumerable.Empty<BuiltInParameter[]>();
	}

	/// <summary>
	/// Height from the level at index up to the next level. It is NaN at the top level or for a
	/// negative index, which blocks copying stairs there.
	/// </summary>
	private static double StoreyHeight(List<Level> levels, int index) => index >= 0 && index + 1 < levels.Count ? levels[index + 1].Elevation - levels[index].Elevation : double.NaN;

	/// <summary>
	/// Reads the level in the source's host parameter, finds it in levels by elevation and moves it
	/// by index. It then points the copy at the level found and writes back the source's offset
	/// values. It returns true whenever there is nothing to update, and false only when the moved
	/// position falls outside levels.
	/// </summary>
	private static bool UpdateProperty(Document document, Element source, Element copy, BuiltInParameter host, BuiltInParameter offset, List<Level> levels, int index, BuiltInParameter? related = null) {
		Parameter hostParameter = source.get_Parameter(host);
		Parameter copyParameter = copy.get_Parameter(host);
		if (hostParameter == null || copyParameter == null || copyParameter.IsReadOnly || hostParameter.StorageType != StorageType.ElementId)
			return true;
		Level sourceLevel = document.GetElement(hostParameter.AsElementId()) as Level;
		if (sourceLevel == null)
			return true;
		int position = levels.FindIndex(level => Math.Abs(level.Elevation - sourceLevel.Elevation) < Tolerance);
		if (position < 0)
			return true;
		if (position + index < 0 || position + index >= levels.Count)
			return false;

		Level target = levels[position + index];
		// Distinct removes the duplicate entry when related is null.
		List<BuiltInParameter> parameters = new[] { offset, related ?? offset }.Distinct().ToList();
		// Offsets come from the source and are written to the copy after its level is set, so the
		// copy keeps the source's values.
		List<double?> values = parameters.Select(id => source.get_Parameter(id))
			.Select(parameter => parameter == null || parameter.StorageType != StorageType.Double ? null : (double?)parameter.AsDouble()).ToList();
		if (!copyParameter.AsElementId().Equals(target.Id))
			copyParameter.Set(target.Id);
		for (int i = 0; i < parameters.Count; i++) {
			Parameter parameter = copy.get_Parameter(parameters[i]);
			// Skips missing, read-only or non-double parameters, and values already within 1e-9.
			if (parameter == null || parameter.IsReadOnly || values[i] == null || Math.Abs(parameter.AsDouble() - values[i].Value) <= 1e-9)
				continue;
			parameter.Set(values[i].Value);
		}
		return true;
	}

	/// <summary>
	/// Matches each copy to the first unmatched source of the same type whose bounding-box centre,
	/// moved by move, lies within MatchTolerance; each source is used at most once. If copies
	/// remain unmatched and the counts are equal, copies are then paired with sources by position
	/// when their types agree.
	/// </summary>
	private static Dictionary<ElementId, Element> Originals(Document document, List<Element> sources, ICollection<ElementId> copiedIds, double move) {
		Dictionary<ElementId, Element> matches = new();
		List<Element> remaining = new(sources);
		List<ElementId> ids = copiedIds.ToList();

		foreach (ElementId id in ids) {
			Element copy = document.GetElement(id);
			if (copy == null)
				continue;
			XYZ location = Location(copy);
			if (location == null)
				continue;
			Element match = remaining.FirstOrDefault(element => element.GetTypeId().Equals(copy.GetTypeId()) && Location(element) is XYZ centre && (centre + new XYZ(0, 0, move)).DistanceTo(location) < MatchTolerance);
			if (match == null)
				continue;
			matches[id] = match;
			remaining.Remove(match);
		}
		if (matches.Count < ids.Count && ids.Count == sources.Count)
			for (int i = 0; i < ids.Count; i++)
				if (!matches.ContainsKey(ids[i]) && remaining.Contains(sources[i]) && sources[i].GetTypeId().Equals(document.GetElement(ids[i])?.GetTypeId())) {
					matches[ids[i]] = sources[i];
					remaining.Remove(sources[i]);
				}
		return matches;
	}

	/// <summary>
	/// Collects the bounding-box centres of every instance in the sources' categories, grouped by
	/// type id. A source is marked when some same-type centre lies within MatchTolerance of its own
	/// centre moved up by offset.
	/// </summary>
	private static HashSet<ElementId> HostsCopied(Document document, List<Element> sources, double offset) {
		HashSet<ElementId> copied = new();
		Dictionary<string, List<XYZ>> copies = new();
		foreach (ElementId category in sources.Select(element => element.Category?.Id).Where(id => id != null).Distinct()) {
			foreach (Element copy in new FilteredElementCollector(document).OfCategoryId(category).WhereElementIsNotElementType()) {
				XYZ location = Location(copy);
				if (location == null)
					continue;
				string type = copy.GetTypeId().ToString();
				if (!copies.TryGetValue(type, out List<XYZ> locations))
					copies[type] = locations = new List<XYZ>();
				locations.Add(location);
			}
		}
		foreach (Element source in sources) {
			XYZ sourceLocation = Location(source);
			if (sourceLocation == null || !copies.TryGetValue(source.GetTypeId().ToString(), out List<XYZ> locations))
				continue;
			XYZ moved = sourceLocation + new XYZ(0, 0, offset);
			if (locations.Any(location => location.DistanceTo(moved) < MatchTolerance))
				copied.Add(source.Id);
		}
		return copied;
	}

	/// <summary>
	/// Centre of the model bounding box. It is null when the element has no box, which leaves the
	/// element out of matching.
	/// </summary>
	private static XYZ Location(Element element) {
		BoundingBoxXYZ box = element.get_BoundingBox(null);
		return box == null ? null : (box.Min + box.Max) / 2;
	}

	/// <summary>
	/// Wraps a Level so the combo shows its name.
	/// </summary>
	private class LevelItem {
		public Level Source;
		public override string ToString() => Source.Name;
	}
}
