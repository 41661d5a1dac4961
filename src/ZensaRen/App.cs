/*
 * Builds the add-in's Revit ribbon at startup and then starts its background services. OnStartup
 * creates the tab, then adds panels in display order. Each panel holds large push buttons, stacks
 * of three small buttons, or pulldown buttons whose entries are push buttons. All captions, tips,
 * icon names and command types come from the statically imported UiStrings members. The private
 * helpers turn those values into PushButtonData that points back at this assembly and a command's
 * full type name, adds contextual help and loads icons from disk. Once the ribbon exists, it sets
 * up licensing, hooks an Idling handler, initializes the test runner and may start the MCP server.
 */
using System;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;
using ZensaRen.Ai;
using ZensaRen.Commands;
using ZensaRen.Infrastructure;
using ZensaRen.Ui;
using Licensing;
using static Localization.UiStrings;

namespace ZensaRen;

/// <summary>
/// BimStrModules — Revit External Application that builds the "RALRITIA" ribbon tab.
/// </summary>
public class App : IExternalApplication
{
    /// <summary>
    /// Every button passes this path to Revit as the assembly that holds its command class, so all
    /// command types referenced below must be compiled into this same assembly.
    /// </summary>
    private static readonly string AsmPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
    /// <summary>
    /// Base folder for icon lookup in Icon; the null-forgiving operator assumes the assembly
    /// location always has a directory part.
    /// </summary>
    private static readonly string AsmDir = System.IO.Path.GetDirectoryName(AsmPath)!;
    private const string TabName = "RALRITIA";
    private const string HelpUrl = "https://help.example/";

    /// <summary>
    /// The ribbon is built before any licensing or server work, so the buttons are in place even if
    /// the later steps do nothing.
    /// </summary>
    public Result OnStartup(UIControlledApplication application)
    {
        // ── Tab (already exists → ignore) ────────────────────────────
        try { application.CreateRibbonTab(RibbonTab()); }
        catch (Exception) { }

        // ── Panel 1 · Import ─────────────────────────────────────────
        var pImport = application.CreateRibbonPanel(RibbonTab(), ImportPanel());
        // This caption is not passed through Wide, so its lines are shown without centering
        // padding, unlike most other large buttons.
        AddBig(pImport, LevelsBtn(), LevelsText(),
            typeof(LevelsFromExcelCommand),
            LevelsIcon(), LevelsTip());
        pImport.AddSeparator();
        // Wide with width 10 pads each caption line toward ten characters so multi-line captions
        // look centered under the icon.
        AddBig(pImport, ImportCadBtn(), Wide(ImportCadText(), 10),
            typeof(ImportCadCommand),
            ImportCadIcon(), ImportCadTip());
        AddBig(pImport, ManageCadBtn(), Wide(ManageCadText(), 10),
            typeof(ManageCadCommand),
            ManageCadIcon(), ManageCadTip());
        AddBig(pImport, CompareCadBtn(), Wide(CompareCadText(), 10),
            typeof(CompareCadCommand),
            CompareCadIcon(), CompareCadTip());

        // ── Panel · Define Grids ────────────────────────────────────
        var pGrids = application.CreateRibbonPanel(RibbonTab(), GridsPanel());
        AddBig(pGrids, GridsBtn(), Wide(GridsText(), 10),
            typeof(GridsFromCadCommand),
            GridsFromCadIcon(), GridsTip());
        pGrids.AddSeparator();
        // The three small buttons form one vertical stack; Small still supplies both image sizes
        // and the help link for each.
        pGrids.AddStackedItems(
            Small(RenumberGridsBtn(), RenumberGridsText(),
                typeof(RenumberGridsCommand), RenumberGridsIcon(), RenumberGridsTip()),
            Small(ExtendGridsBtn(), ExtendGridsText(),
                typeof(ExtendGridsCommand), ExtendGridsIcon(), ExtendGridsTip()),
            Small(ExtendLevelsBtn(), ExtendLevelsText(),
                typeof(ExtendLevelsCommand), ExtendLevelsIcon(), ExtendLevelsTip()));

        // ── Panel · Define Types ────────────────────────────────────
        var pTypes = application.CreateRibbonPanel(RibbonTab(), TypesPanel());
        AddBig(pTypes, DefineTypesBtn(), DefineTypesText(),
            typeof(DefineTypesCommand),
            DefineTypesIcon(), DefineTypesTip());
        AddBig(pTypes, TypesBrowserBtn(), Wide(TypesBrowserText(), 10),
            typeof(TypesBrowserCommand),
            TypesBrowserIcon(), TypesBrowserTip());

        // ── Foundations ─────────────────────────────────────────────
        pTypes.AddSeparator();
        // AddItem returns a RibbonItem; the cast holds because PulldownButtonData was passed. The
        // pulldown's internal name and caption both come from ReinforceBtn.
        var reinforce = (PulldownButton)pTypes.AddItem(
            new PulldownButtonData(ReinforceBtn(), Wide(ReinforceBtn(), 10))
                {
                    // Pulldown images use explicit large and small icon names instead of the
                    // suffix scheme in BigData; a missing file leaves that image null.
                    LargeImage = Icon(ReinforceIcon()),
                    Image = Icon(ReinforceSmall()),
                    ToolTip = ReinforceTip(),
                });
        // Pulldown entries are built with BigData, so each entry gets its own tooltip, both images
        // and the contextual help link.
        reinforce.AddPushButton(BigData(RaftBtn(), RaftText(),
            typeof(RaftCommand),
            RaftIcon(), RaftTip()));
        // The same string serves as both internal name and visible caption for this entry.
        reinforce.AddPushButton(BigData(FootingsBtn(), FootingsBtn(),
            typeof(FootingsCommand),
            FootingsIcon(), FootingsTip()));
        reinforce.AddPushButton(BigData(BlindingBtn(), BlindingBtn(),
            typeof(BlindingCommand),
            BlindingIcon(), BlindingTip()));
        reinforce.AddPushButton(BigData(PilesBtn(), PilesBtn(),
            typeof(PilesCommand),
            PilesIcon(), PilesTip()));
        reinforce.AddPushButton(BigData(OffsetPileBtn(), OffsetPileText(),
            typeof(OffsetPileCommand),
            OffsetPileIcon(), OffsetPileTip()));

        // ── Separator between foundations and columns ──────────────
        pTypes.AddSeparator();
        // Column reinforcement pulldown, set apart from the foundations group by the separator
        // above.
        var rcol = (PulldownButton)pTypes.AddItem(
            new PulldownButtonData(ReinforceColumnsBtn(), Wide(ReinforceColumnsText(), 10))
                {
                    LargeImage = Icon(ReinforceColumnsIcon()),
                    Image = Icon(ReinforceColumnsSmall()),
                    ToolTip = ReinforceColumnsTip(),
                });
        rcol.AddPushButton(BigData(ColumnsRectBtn(), ColumnsRectText(),
            typeof(ColumnsRectCommand),
            ColumnsRectIcon(), ColumnsRectTip()));
        rcol.AddPushButton(BigData(ColumnsRoundBtn(), ColumnsRoundText(),
            typeof(ColumnsRoundCommand),
            ColumnsRoundIcon(), ColumnsRoundTip()));
        rcol.AddPushButton(BigData(ColumnsAnyBtn(), ColumnsAnyText(),
            typeof(ColumnsAnyCommand),
            ColumnsAnyIcon(), ColumnsAnyTip()));

        // ── Beams ────────────────────────────────────────────────────
        var pBeam = (PulldownButton)pTypes.AddItem(
            new PulldownButtonData(ReinforceBeamsBtn(), Wide(BeamsBtn(), 10))
            {
                // This pulldown's caption reuses BeamsBtn, which is also the name and caption of
                // its first entry.
                LargeImage = Icon(ReinforceBeamsIcon()),
                Image      = Icon(ReinforceBeamsSmall()),
                ToolTip    = ReinforceBeamsTip(),
            });
        pBeam.AddPushButton(BigData(BeamsBtn(), BeamsBtn(),
            typeof(BeamsCommand),
            BeamsIcon(), BeamsTip()));
        pBeam.AddPushButton(BigData(HiddenBeamsBtn(), HiddenBeamsText(),
            typeof(HiddenBeamsCommand),
            HiddenBeamsIcon(), HiddenBeamsTip()));
        pBeam.AddPushButton(BigData(InvertedBeamsBtn(), InvertedBeamsText(),
            typeof(InvertedBeamsCommand),
            InvertedBeamsIcon(), InvertedBeamsTip()));
        pBeam.AddPushButton(BigData(RibsBtn(), RibsBtn(),
            typeof(RibsCommand),
            RibsIcon(), RibsTip()));
        pBeam.AddPushButton(BigData(TieRibsBtn(), TieRibsText(),
            typeof(TieRibsCommand),
            TieRibsIcon(), TieRibsTip()));

        // ── Walls ────────────────────────────────────────────────────
        AddBig(pTypes, WallsBtn(), Wide(WallsBtn(), 10),
            typeof(WallsCommand),
            WallsIcon(), WallsTip());

        // ── Separator between Walls and Floors ─────────────────────
        pTypes.AddSeparator();
        // Slabs, stairs and floor copying form the last group of the types panel.
        AddBig(pTypes, SlabsBtn(), Wide(SlabsBtn(), 10),
            typeof(SlabsCommand),
            SlabsIcon(), SlabsTip());
        AddBig(pTypes, StairsBtn(), Wide(StairsBtn(), 10),
            typeof(StairsCommand),
            StairsIcon(), StairsTip());
        AddBig(pTypes, CopyFloorsBtn(), Wide(CopyFloorsText(), 10),
            typeof(CopyFloorsCommand),
            CopyFloorsIcon(), CopyFloorsTip());

        // ── Panel · REVIT — colors by a shared parameter ───────────────
        var pColor = application.CreateRibbonPanel(RibbonTab(), RevitPanel());
        // Both large buttons use padded captions; the stack that follows adds three small tools in
        // one column.
        AddBig(pColor, ColorByParameterBtn(), Wide(ColorByParameterText(), 10),
            typeof(ColorByParameterCommand),
            ColorByParameterIcon(), ColorByParameterTip());
        AddBig(pColor, OverrideGraphicsBtn(), Wide(OverrideGraphicsText(), 10),
            typeof(OverrideGraphicsCommand),
            OverrideGraphicsIcon(), OverrideGraphicsTip());
        pColor.AddStackedItems(
            Small(JoinElementsBtn(), JoinElementsText(),
                typeof(JoinElementsCommand), JoinElementsIcon(), JoinElementsTip()),
            Small(AutoDimensionBtn(), AutoDimensionText(),
                typeof(AutoDimensionCommand), AutoDimensionIcon(), AutoDimensionTip()),
            Small(ExplodeViewBtn(), ExplodeViewText(),
                typeof(ExplodeViewCommand), ExplodeViewIcon(), ExplodeViewTip()));

        // ── Panel · Views — sheet management ────────────────────────
        var pSheets = application.CreateRibbonPanel(RibbonTab(), ViewsPanel());
        // Sheet tools share one pulldown; its caption reuses the sheets window title string.
        var sheets = (PulldownButton)pSheets.AddItem(
            new PulldownButtonData(SheetsBtn(), Wide(SheetsWindowTitle(), 10))
            {
                LargeImage = Icon(SheetsIcon()),
                Image = Icon(SheetsSmall()),
                ToolTip = SheetsPanelTip(),
            });
        // Here the …Name string is the internal button name and the …Btn string is the caption.
        sheets.AddPushButton(BigData(DuplicateSheetsName(), DuplicateSheetsBtn(),
            typeof(DuplicateSheetsCommand),
            DuplicateSheetsIcon(), DuplicateSheetsTip()));
        sheets.AddPushButton(BigData(RenameSheetsName(), RenameSheetsBtn(),
            typeof(RenameSheetsCommand),
            RenameSheetsIcon(), RenameSheetsTip()));
        // Placed beside the pulldown as a standalone large button in the same panel.
        AddBig(pSheets, ManageViewsOnSheetBtn(), Wide(ManageViewsOnSheetText(), 10),
            typeof(ManageViewsOnSheetCommand),
            ManageViewsOnSheetIcon(),
            ManageViewsOnSheetTip());

        // ── Panel · Connection — AI, BIM ──
        var pConn = application.CreateRibbonPanel(RibbonTab(), ConnectionPanel());
        // The AI pulldown's caption reuses the connector window title; its two entries run
        // separate command types.
        var ai = (PulldownButton)pConn.AddItem(
            new PulldownButtonData(AiConnectorBtn(), Wide(AiConnectorWindowTitle(), 10))
                {
                    LargeImage = Icon(AiConnectorIcon()),
                    Image = Icon(AiConnectorSmall()),
                    ToolTip = AiConnectorTip(),
                });
        ai.AddPushButton(BigData(AiConnectionName(), AiConnectionText(),
            typeof(AiConnectorCommand),
            AiConnectionIcon(), AiConnectionTip()));
        ai.AddPushButton(BigData(BetaConnectionName(), BetaConnectionText(),
            typeof(BetaConnectionCommand),
            BetaConnectionIcon(), BetaConnectionTip()));

        // ── Panel · Help ─────────────────────────────────────────────
        var pHelp = application.CreateRibbonPanel(RibbonTab(), HelpPanel());
        // License and guide commands stack as three small buttons, followed by a separator and a
        // large info button.
        pHelp.AddStackedItems(
            Small(LicenseOnlineBtn(), LicenseOnlineText(),
                typeof(OnlineLicenseCommand), LicenseOnlineIcon(), LicenseOnlineTip()),
            Small(LicenseOfflineBtn(), LicenseOfflineText(),
                typeof(OfflineLicenseCommand), LicenseOfflineIcon(), LicenseOfflineTip()),
            Small(UserGuideBtn(), UserGuideText(),
                typeof(UserGuideCommand), UserGuideIcon(), UserGuideTip()));
        pHelp.AddSeparator();
        AddBig(pHelp, InfoBtn(), Wide(InfoText(), 10),
            typeof(InfoCommand),
            InfoIcon(), InfoTip());

        // The Revit version number is stored as the client tag before background refresh starts,
        // so it is already set when refreshing begins.
        LicenseManager.ClientTag = application.ControlledApplication.VersionNumber;
        LicenseManager.StartBackgroundRefresh();
        // The handler runs on every Revit idle event; whenever BetaBusy reports running, it is
        // stopped at the next idle moment.
        application.Idling += (sender, args) =>
        {
            if (BetaBusy.Running)
                BetaBusy.Stop();
        };
        // Receives the same UIControlledApplication the ribbon was built on.
        TestRunner.Init(application);
        // The server starts only when auto-start is enabled and a license loads as valid; any
        // exception from loading, bridge creation or Start is swallowed, so startup still
        // succeeds.
        if (ConnectionSettings.AutoStart)
            try
            {
                if (LicenseManager.LoadLicense().IsValid)
                    McpServer.Start(AiRevitBridge.Create());
            }
            catch { /* no license at startup — nothing starts, nothing blocked */ }
        // Returned on every path, including when the tab already existed or the server did not
        // start.
        return Result.Succeeded;
    }

    /// <summary>
    /// No cleanup is done here; shutdown always reports success.
    /// </summary>
    public Result OnShutdown(UIControlledApplication application)
        => Result.Succeeded;

    // ───────────────────────── Tab + panels ─────────────────────────

    private static PushButtonData WithHelp(PushButtonData d)
        { d.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, HelpLink())); return d; }

    /// <summary>Large (two-line) button.</summary>
    private static PushButtonData BigData(string name, string text,
        Type command, string icon, string tip)
    {
        // PushButtonData takes the assembly path and class full name that Revit loads when the
        // button is pressed. Icon names get suffixes, so an icon "X" maps to two files, X plus
        // LargeSuffix and X plus SmallSuffix.
        var d = new PushButtonData(name, text, AsmPath, command.FullName)
            { ToolTip = tip, LargeImage = Icon(icon + LargeSuffix()), Image = Icon(icon + SmallSuffix()) };
        return WithHelp(d);
    }
    /// <summary>
    /// The RibbonItem returned by AddItem is discarded; callers only need the button placed.
    /// </summary>
    private static void AddBig(RibbonPanel panel, string name, string text,
        Type command, string icon, string tip)
        => panel.AddItem(BigData(name, text, command, icon, tip));

    /// <summary>Small (single-line) button — used inside stacked groups.</summary>
    private static PushButtonData Small(string name, string text,
        Type command, string icon, string tip)
    {
        // Fields match BigData; the difference is only where callers use the data, inside stacked
        // groups.
        var d = new PushButtonData(name, text, AsmPath, command.FullName)
            { ToolTip = tip, Image = Icon(icon + SmallSuffix()), LargeImage = Icon(icon + LargeSuffix()) };
        return WithHelp(d);
    }

    /// <summary>Pad each line with non-breaking spaces so wrapped text is centered.</summary>
    private static string Wide(string text, int width = 10)
    {
        // Captions are split only on '\n', so each line is padded separately.
        var lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            // Padding per side is half the shortfall, rounded down: "Import" (6 chars) gets
            // (10−6)/2 = 2 on each side, making 10; "Grids" (5 chars) gets 5/2 = 2, making 9.
            // Lines of 10 or more characters get none because of Math.Max.
            string pad = new string('\u00A0', Math.Max(0, width - lines[i].Length) / 2);
            lines[i] = pad + lines[i] + pad;
        }
        // Lines are rejoined with LineBreak() rather than the '\n' used for splitting.
        return string.Join(LineBreak(), lines);
    }

    /// <summary>Icon file from the icons folder, or null when missing (text-only then).</summary>
    private static BitmapImage? Icon(string name)
    {
        // The path is assembly folder, then the icons folder, then the name plus extension.
        string path = System.IO.Path.Combine(AsmDir, IconsDir(), name + IconExt());
        // A missing file yields null, so the button shows text only instead of failing startup.
        if (!System.IO.File.Exists(path)) return null;
        var img = new BitmapImage();
        img.BeginInit();
        img.UriSource = new Uri(path);
        // OnLoad makes the image read the whole file during EndInit, so the image does not depend
        // on the file after it is created.
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.EndInit();
        return img;
    }
}
