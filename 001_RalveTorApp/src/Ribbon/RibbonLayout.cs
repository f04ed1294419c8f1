/*
 * Describes the whole ribbon as data: a list of panels, each holding command buttons or pulldowns
 * of command buttons, with the assembly file and full command class name each button runs.
 * RibbonBuilder walks Panels in order, so the order of panels and items here is the order in which
 * they are created on the tab. Assembly file names are shared through private constants, so a
 * button only needs the right constant and class name. If one file is missing from the add-in
 * folder, every button that names it is left off. Labels, tooltips and icon names are plain
 * strings, except that the steel builder and issue register tools take theirs from branding
 * constants.
 */
using RalveTor.App.Branding;

namespace RalveTor.App.Ribbon;

/// <summary>
/// One pushable command inside a panel or pulldown.
/// </summary>
internal sealed class CommandButton : PanelItem
{
    /// <summary>
    /// Name is the internal identifier handed to Revit, and Text is the visible label, where a line
    /// break splits the label over two lines. assemblyFile is a bare file name resolved against the
    /// add-in folder, and commandClass must be the full name of a class inside that file; for
    /// example, the Auto Join button runs AutoJoin.AutoJoinCommand from RalveTor.App.dll.
    /// </summary>
    public CommandButton(string name, string text, string assemblyFile, string commandClass)
        : base(name, text)
    {
        // Stored as given; the builder joins it to the folder of the executing assembly and checks
        // File.Exists before creating the button.
        AssemblyFile = assemblyFile;
        CommandClass = commandClass;
    }

    public string AssemblyFile { get; }
    /// <summary>
    /// Neither this class nor the builder checks that the named class exists in the assembly.
    /// </summary>
    public string CommandClass { get; }
    /// <summary>
    /// Optional. When it is null or empty, the builder leaves the button's availability class
    /// unset; otherwise Revit uses this class, taken from the same assembly as the command, to
    /// decide whether the button is enabled. In this layout it is set on the Section Box by Window,
    /// Wall Builder, Set Code and BIMChange buttons.
    /// </summary>
    public string? AvailabilityClass { get; set; }
}

/// <summary>
/// A pulldown button holding several command buttons.
/// </summary>
internal sealed class PulldownLayout : PanelItem
{
    /// <summary>
    /// Only command buttons can be children, so pulldowns cannot nest. The ToolTip, LongDescription
    /// and Icon set on the pulldown itself go onto the pulldown button, not onto its children.
    /// </summary>
    public PulldownLayout(string name, string text, params CommandButton[] buttons)
        : base(name, text)
    {
        // Keeps the params array as passed, so children appear in the dropdown in argument order;
        // an empty array makes the builder skip the pulldown.
        Buttons = buttons;
    }

    /// <summary>
    /// The builder creates button data for each child whose file exists before the pulldown itself
    /// is added to the panel.
    /// </summary>
    public IReadOnlyList<CommandButton> Buttons { get; }
}

/// <summary>
/// A panel on the RalveTor ribbon tab.
/// </summary>
internal sealed class PanelLayout
{
    /// <summary>
    /// Items may mix command buttons and pulldowns. The builder adds them in argument order and
    /// ignores any other PanelItem subclass without reporting it.
    /// </summary>
    public PanelLayout(string name, params PanelItem[] items)
    {
        Name = name;
        Items = items;
    }

    /// <summary>
    /// Used both to find an existing panel on the tab and to name a new one, so two layouts with
    /// the same name end up sharing one panel.
    /// </summary>
    public string Name { get; }
    public IReadOnlyList<PanelItem> Items { get; }
}

/// <summary>
/// Declarative layout of the RalveTor ribbon. One entry per button: tab, panel,
/// tool, assemblies and options. Add a line here to add a command button.
///
/// To switch a tool between its preview and real assembly, change its
/// assembly here. If the tool depends on other DLLs, list them in the tool's
/// .addin file instead, so they sit next to the tool.
/// </summary>
internal static class RibbonLayout
{
    // The ribbon tab every RalveTor tool appears on.
    public const string TabName = "RalveTor";

    /// <summary>
    /// Holds the commands compiled into the application assembly, including every tool whose class
    /// name has no RalveTor prefix. The builder still checks that this file exists in the add-in
    /// folder, like any other.
    /// </summary>
    private const string App = "RalveTor.App.dll";
    /// <summary>
    /// This one file holds all five Facade Utilities commands, including the classes in the
    /// FacadeSchedule, SmartDimensions, PanelTag and GlassCallOut namespaces. If it is missing, the
    /// whole pulldown is dropped and the file is reported once.
    /// </summary>
    private const string Facade = "RalveTor.Tools.PlanBoundary.dll";
    /// <summary>
    /// Used only by the three children of the steel builder pulldown on the Make panel, so its
    /// absence removes that pulldown.
    /// </summary>
    private const string Steel = "RalveTor.Tools.SteelBuilder.dll";
    /// <summary>
    /// Used only by the Duct Builder button on the Make panel.
    /// </summary>
    private const string Duct = "RalveTor.Tools.DuctBuilder.dll";
    /// <summary>
    /// Shared by the stair, marker, revision cloud, schedule, naming, code and mirroring commands
    /// across the Make, Utilities, Annotate and BIMChange panels, so one missing file removes all
    /// of them at once and is listed once.
    /// </summary>
    private const string Tools = "RalveTor.Tools.AnnotationTools.dll";
    /// <summary>
    /// Used only by the Contextual Review button on the Review panel.
    /// </summary>
    private const string Contextual = "RalveTor.Tools.ContextualReview.dll";
    /// <summary>
    /// Shared by the two issue register pulldown commands on the Make panel and the pull button on
    /// the Utilities panel. If the file is missing, all three are lost and the file is reported
    /// once.
    /// </summary>
    private const string IssueRegister = "RalveTor.Tools.IssueRegister.dll";
    /// <summary>
    /// Used only by the Element Enrichment button on the Review panel.
    /// </summary>
    private const string Enrichment = "RalveTor.Tools.ElementEnrichment.dll";
    /// <summary>
    /// Used by both the add and the delete gridline buttons on the Utilities panel.
    /// </summary>
    private const string Gridlines = "RalveTor.Tools.GridlineBackground.dll";

    /// <summary>
    /// Built once when the class is first used. The array order is the order in which the builder
    /// creates the panels: Home, Model, Detail, Scan to Model, Views, MEP, Make, Review, Utilities,
    /// Annotate, BIMChange. For example, Panels[6] is Make, whose items are added as a pulldown,
    /// Duct Builder, Tread Count, a second pulldown, Path Marker and Landing Marker. Because each
    /// Icon names a resource pair, several buttons can share one image: the two schedule buttons
    /// share Schedules, and the name and code buttons share Codes.
    /// </summary>
    public static readonly IReadOnlyList<PanelLayout> Panels = new[]
    {
        new PanelLayout(
            "Home",
            new CommandButton("AI Builder", "AI Builder\nChat", App, "RalveTor.App.Tools.AgentChatCommand")
            {
                ToolTip = "Chat with the AI agent in a dockable pane.",
                Icon = "AI Builder"
            },
            new PulldownLayout(
                "FacadeUtilities",
                "Facade Utilities",
                new CommandButton("PlanBoundary", "Plan Boundary", Facade, "RalveTor.Tools.PlanBoundary.PlanBoundaryCommand")
                {
                    ToolTip = "Create a one-metre shaded border around a facade plot, with a CAD import screenshot in a new drafting view.",
                    Icon = "Plan Boundary"
                },
                new CommandButton("FacadeSchedule", "Facade Schedule", Facade, "RalveTor.Tools.FacadeSchedule.FacadeScheduleCommand")
                {
                    ToolTip = "Create glass, panel and canopy schedules grouped by storey.",
                    Icon = "Facade Schedule"
                },
                new CommandButton("SmartDimensions", "Smart Dimensions", Facade, "RalveTor.Tools.SmartDimensions.SmartDimensionsCommand")
                {
                    ToolTip = "Place facade dimensions on grid intersections. Framing grids trigger vertical dimensions.",
                    Icon = "Smart Dimensions"
                },
                new CommandButton("PanelTag", "Panel Tag", Facade, "RalveTor.Tools.PanelTag.PanelTagCommand")
                {
                    ToolTip = "Renumber panels from top-left, show joint order, arrows, tags, notes and physical panel numbers for erectors.",
                    Icon = "Panel Tag"
                },
                new CommandButton("GlassCallOut", "Glass Call Out", Facade, "RalveTor.Tools.GlassCallOut.GlassCallOutCommand")
                {
                    ToolTip = "Renumber glass from top-left and place marked-up B_Detail-GA call-outs beside the defined detail cut mark.",
                    Icon = "Glass Call Out"
                })
            {
                // These belong to the pulldown, not its children: the hover text for the Facade
                // Utilities button and its own icon pair, FacadeUtilities.32.png and
                // FacadeUtilities.16.png under the resource prefix.
                ToolTip = "Chain dimensions, schedules and boundary plots.",
                Icon = "FacadeUtilities"
            }),
        new PanelLayout(
            "Model",
            new CommandButton("AutoJoin", "Auto Join", App, "AutoJoin.AutoJoinCommand")
            {
                ToolTip = "Join, unjoin or switch the join order of touching or joined element pairs.",
                LongDescription = "Choose set A by category or by pick and the categories B, in the whole model or the visible view; the chosen pairs are changed in batches with progress and cancel, and the failed pairs stay listed.",
                Icon = "Auto Join"
            },
            new CommandButton("RoundWalls", "Round Walls", App, "RoundWalls.RoundWallsCommand")
            {
                ToolTip = "Move parallel walls so the gaps between wall lines become round multiples of a step.",
                LongDescription = "Reference, pinned and grouped walls stay where they are.",
                Icon = "Round Walls"
            },
            new CommandButton("ModelInPlaceToFamily", "Model In-Place\nto Family", App, "ModelInPlaceToFamily.ModelInPlaceToFamilyCommand")
            {
                ToolTip = "Convert family instances to standalone .rfa family files, loaded back and placed where they were.",
                LongDescription = "Pick instances, choose their category, levels and target folder; each instance is written to its own family file, loaded back and placed.",
                Icon = "Model In-Place to Family"
            },
            new CommandButton("RenameFamily", "Rename\nFamily", App, "RenameFamily.RenameFamilyCommand")
            {
                ToolTip = "Rename the selected element's family or type, duplicate the type, and edit its sizes and a wall type's total thickness.",
                Icon = "Rename Family"
            },
            new CommandButton("TrimToFace", "Trim To Face", App, "TrimToFace.TrimToFaceCommand")
            {
                ToolTip = "Trim a structural framing beam back to the face of the element it clashes with, pair after pair of picks until Esc.",
                Icon = "Trim To Face"
            }),
        new PanelLayout(
            "Detail",
            new CommandButton("CreatePattern", "Create Pattern", App, "CreatePattern.CreatePatternCommand")
            {
                ToolTip = "Turn the detail or model lines inside a picked tile into a new model or drafting fill pattern.",
                LongDescription = "Select the lines or pick them, then pick two corners of the tile; the pattern is named and previewed in a dialog.",
                Icon = "Create Pattern"
            },
            new CommandButton("AreaFilledRegion", "Area Filled Region", App, "AreaFilledRegion.AreaFilledRegionCommand")
            {
                ToolTip = "Report the area of the model's filled regions per level, with duplicates and the same shapes on other levels noted.",
                LongDescription = "Read-only: the model is not changed.",
                Icon = "Area Filled Region"
            }),
        new PanelLayout(
            "Scan to Model",
            new CommandButton("CreatePipe", "Create\nPipe", App, "CreatePipe.CreatePipeCommand")
            {
                ToolTip = "Model straight pipes from two picks on a point cloud, at the nearest catalogue size of the chosen pipe type.",
                LongDescription = "In a 3D view with a point cloud, choose pipe type, system and level; pick two points on a scanned pipe for each pipe, and press Esc to finish.",
                Icon = "Create Pipe"
            },
            new CommandButton("CreateConduit", "Create\nConduit", App, "CreateConduit.CreateConduitCommand")
            {
                ToolTip = "Model straight conduits from two picks on a point cloud, at the nearest size of the conduit type's standard.",
                LongDescription = "In a 3D view with a point cloud, choose conduit type and level; pick two points on a scanned conduit for each conduit, and press Esc to finish.",
                Icon = "Create Conduit"
            },
            new CommandButton("CreateDuct", "Create\nDuct", App, "CreateDuct.CreateDuctCommand")
            {
                ToolTip = "Model ducts from two picks on a scanned duct in a point cloud, snapped to the project's duct sizes.",
                LongDescription = "The section is read as round, rectangular or oval, and the run is cut where its size changes.",
                Icon = "Create Duct"
            },
            new CommandButton("CreateBeam", "Create\nBeam", App, "FitMember.CreateBeamCommand")
            {
                ToolTip = "Model beams from two picks on a scanned member in a point cloud, with the closest loaded framing type.",
                LongDescription = "The section is read and measured, the matching types are ranked, and the beam is placed, turned and snapped to nearby faces.",
                Icon = "Create Beam"
            },
            new CommandButton("CreateColumn", "Create\nColumn", App, "FitMember.CreateColumnCommand")
            {
                ToolTip = "Model structural columns from two picks on a scanned column in a point cloud, with the closest loaded column type.",
                Icon = "Create Column"
            },
            new CommandButton("SurfaceToPointCloud", "Surface to\nPoint Cloud", App, "SurfaceToPointCloud.SurfaceToPointCloudCommand")
            {
                ToolTip = "Fit floors, roofs, toposolids and topography surfaces to the ground read from the point clouds visible in the view.",
                Icon = "Surface to Point Cloud"
            }),
        new PanelLayout(
            "Views",
            new CommandButton("AlignView", "Align View\nto Face", App, "AlignToFace.AlignViewCommand")
            {
                ToolTip = "Turn the active 3D view to look perpendicular into a picked face.",
                Icon = "Align View to Face"
            },
            new CommandButton("AlignSectionBox", "Align Section\nBox to Face", App, "AlignToFace.AlignSectionBoxCommand")
            {
                ToolTip = "Twist the active 3D view's section box so one of its faces lines up with a picked face.",
                Icon = "Align Section Box to Face"
            },
            new CommandButton("SectionBoxByWindow", "Section Box\nby Window", App, "AlignToFace.SectionBoxByWindowCommand")
            {
                ToolTip = "Set a 3D view's section box to the window dragged in a plan view, turn the box on and switch to that view.",
                LongDescription = "The heights of the physical elements inside the window give the box its bottom and top.",
                Icon = "Section Box by Window",
                AvailabilityClass = "AlignToFace.PlanViewAvailability"
            }),
        new PanelLayout(
            "MEP",
            new CommandButton("ConvertMep", "Convert\nMEP", App, "ConvertMep.ConvertMepCommand")
            {
                ToolTip = "Convert selected pipe, duct or conduit runs to another kind, type and system, joining their fittings again.",
                Icon = "Convert MEP"
            },
            new CommandButton("AlignConnect", "Align and\nConnect", App, "AlignConnect.AlignConnectCommand")
            {
                ToolTip = "Align two pipes, ducts or conduits and connect them with an elbow.",
                LongDescription = "The first line keeps its axis; the second is turned about its far end to meet it. A preview 3D view shows the result while the elbow type is chosen.",
                Icon = "Align and Connect"
            }),
        new PanelLayout(
            "Make",
            new PulldownLayout(
                SteelBuilderBranding.Panel,
                SteelBuilderBranding.Panel,
                new CommandButton(SteelBuilderBranding.Generate, SteelBuilderBranding.Generate, Steel, SteelBuilderBranding.GenerateCommand)
                {
                    ToolTip = "Generate an editable beam or mirrored beam pair between picked points.",
                    LongDescription = "Uses the selected column or active grid when only one point or Enter is chosen.",
                    Icon = SteelBuilderBranding.Generate
                },
                new CommandButton(SteelBuilderBranding.EditDimensions, SteelBuilderBranding.EditDimensions, Steel, SteelBuilderBranding.EditDimensionsCommand)
                {
                    ToolTip = "Open a selected editable beam in-place and set W, H and web width only.",
                    Icon = SteelBuilderBranding.EditDimensions
                },
                new CommandButton(
                    "Walls",
                    "Wall Builder",
                    Steel,
                    "RalveTor.Tools.SteelBuilder.WallCommand")
                {
                    ToolTip = "Create structural walls with base and unconnected head in one step.",
                    LongDescription = "Set level, base offset and height in the option bar. Enter is required after the first point.",
                    Icon = "Walls",
                    AvailabilityClass = "RalveTor.Tools.SteelBuilder.WallAvailability"
                })
            {
                // The pulldown's help text comes from a branding constant, and it reuses the
                // Generate child's icon, so the pulldown and its first entry show the same image.
                ToolTip = SteelBuilderBranding.PanelHelp,
                Icon = SteelBuilderBranding.Generate
            },
            new CommandButton(
                "Ducts",
                "Duct Builder",
                Duct,
                "RalveTor.Tools.SteelBuilder.DuctCommand")
            {
                ToolTip = "Place unconnected rectangular ducts between picked points.",
                LongDescription = "Set level, elevation and invert elevation in the option bar. Enter is required after the first point.",
                Icon = "Ducts"
            },
            new CommandButton("TreadCount", "Tread Count", Tools, "RalveTor.Tools.TreadCountCommand")
            {
                ToolTip = "Place plan-view stair dimensions for total rise and actual HIGHTECH treads.",
                LongDescription = "With stairs selected, use plan view. Arrows inherit the stair outline, placement depth and 45 degree angle, then jump 500 mm over each vertical landing box from the top riser of the landing below. Settings edits family values, size offset and RalveTor text of the JUMP105DEEP notation in host stair and railing types. HIGHTECH treads fill the nominal tread space with HT030.",
                Icon = "Tread Count"
            },
            new PulldownLayout(
                IssueRegisterBranding.Panel,
                IssueRegisterBranding.Panel,
                new CommandButton(IssueRegisterBranding.CreateRegister, IssueRegisterBranding.CreateRegister, IssueRegister, IssueRegisterBranding.CreateCommand)
                {
                    ToolTip = "Create or update the Excel-backed issue register in the active model.",
                    LongDescription = "Missing storeys, codes and title rows are created. Existing columns are checked and appended rather than overwritten.",
                    Icon = IssueRegisterBranding.CreateRegister
                },
                new CommandButton(IssueRegisterBranding.PastePriorSheets, IssueRegisterBranding.PastePriorSheets, IssueRegister, IssueRegisterBranding.PasteCommand)
                {
                    ToolTip = "Query live ACC sheets and paste the oldest matching prior revision values into this come-later copy.",
                    LongDescription = "How To:\n\n1. Open or create the come-later movement copy.\n2. Create and pull the issue register, then star/pin the code, storey and drawing number inputs in this model.\n3. Click Paste Prior Sheets and enter the ACC Project ID after the Riverside Works prefix.\n4. Pick the ACC hub and project returned by ACC.\n5. Review the Run Report. Unmatched or multiple-match rows show their reason and next action; deleted sheets with paste-required values open an interactive ACC paste prompt. ACC project user directory, transmittals, attachments and Collaboration cloud links are reported as excluded because detailed reporting is preferred; Collaboration is still used when a prior sheet has old legacy text. Sheet attribute updates are asynchronous and verified before pasting.\n6. Continue with Pick Files / Sheets / Revisions / Dates.\n\nFramed result: no duplicate sheets; drawing number and sheet name fill only blank come-later values; prior code, revision, date, revision description, drawn-by, checked-by, approved-by and scale paste by parameter source (mandatory all levels including assigned Blocks/Levels; optional Model element or Shallow schedule); 3D/Aerial/Elevation views fill at Model or Project level; Client only copies its Collaboration workset source unless the typing confirmation is used; Zone and Status remain user-selected.",
                    Icon = IssueRegisterBranding.PastePriorSheets
                })
            {
                // Follows the same pattern as the steel builder pulldown: a branding constant
                // supplies the help text, and the Create Register child's icon is reused on the
                // pulldown itself.
                ToolTip = IssueRegisterBranding.PanelHelp,
                Icon = IssueRegisterBranding.CreateRegister
            },
            new CommandButton("PathMarker", "Path Marker", Tools, "RalveTor.Tools.PathMarkerCommand")
            {
                ToolTip = "Place level access markers from Revit stairs, or run with selected walls, structural framing or beams.",
                LongDescription = "With nothing selected, use plan view for stairs: show the path wings and hightechtread markers, set the level-change notation, then click End.\nWith supported structural members selected, choose up, down, straight, platform or OUT markers.",
                Icon = "Path Marker"
            },
            new CommandButton("LandingMarker", "Landing Marker", Tools, "RalveTor.Tools.LandingMarkerCommand")
            {
                ToolTip = "Place one targeted POINT of FALL marker on an open path segment.",
                LongDescription = "Use this for a landing where the access path turns sharply, for example from one end back to the other. The marker points in the horizontal direction of travel chosen by the cursor.",
                Icon = "Landing Marker"
            }),
        new PanelLayout(
            "Review",
            new CommandButton("ContextualReview", "Contextual Review", Contextual, "RalveTor.Tools.ContextualReviewCommand")
            {
                ToolTip = "Compare baseline and general arrangement models for QA.",
                LongDescription = "Select or auto-resolve two host-linked coordination files. Findings are written into the active model's issue register for review.",
                Icon = "Contextual Review"
            },
            new CommandButton("ElementEnrichment", "Element Enrichment", Enrichment, "RalveTor.Tools.ElementEnrichment.ElementEnrichmentCommand")
            {
                ToolTip = "Condition selected elements, add serial numbers, then fill blanks from filtered selection lists affected by the first fill.",
                LongDescription = "Select a class, switch to a Building Code category, then refresh hidden child filters. Serial values increment over the current start/count.",
                Icon = "Element Enrichment"
            }),
        new PanelLayout(
            "Utilities",
            new CommandButton("AddGridlines", "Add Gridlines", Gridlines, "RalveTor.Tools.GridlineBackground.AddGridlinesCommand")
            {
                ToolTip = "Add visible horizontal and vertical gridlines around the view background.",
                LongDescription = "Generates A, B, C... horizontally and 1, 2, 3... vertically across the current view crop plus three metres on every side.",
                Icon = "Add Gridlines"
            },
            new CommandButton("DeleteGridlines", "Delete Gridlines", Gridlines, "RalveTor.Tools.GridlineBackground.DeleteGridlinesCommand")
            {
                ToolTip = "Delete gridlines in the current view that Revit reports as 3 metres outside the view crop.",
                LongDescription = "Only gridlines in the active view are deleted. Grids still inside the crop or in another view remain.",
                Icon = "Delete Gridlines"
            },
            new CommandButton("CombinePathMarkers", "Combine Path Markers", Tools, "RalveTor.Tools.CombinePathMarkersCommand")
            {
                ToolTip = "Combine the two overlapping straight markers at a platform transition and insert the return step.",
                LongDescription = "Select exactly two RalveTor path markers, or click two overlapping straight markers. The earlier marker's level-change notation is inserted between them.",
                Icon = "Combine Path Markers"
            },
            new CommandButton("RevisionClouds", "Revision Clouds", Tools, "RalveTor.Tools.RevisionCloudsCommand")
            {
                ToolTip = "Extend revision clouds from the live register, populate Item 1-6, and fill follow-on rows across run or zone.",
                LongDescription = "Reads the live register, fills Item 1-6 on each cloud, then copies follow-on rows across the run or zone.",
                Icon = "Revision Clouds"
            },
            new CommandButton(IssueRegisterBranding.PullFromExcel, IssueRegisterBranding.PullFromExcel, IssueRegister, IssueRegisterBranding.PullCommand)
            {
                ToolTip = "Load current title, storeys and codes from the live Excel register into this model using Revit shared parameters.",
                LongDescription = "Title, storeys and codes are read from the Excel register and written to shared parameters in the active model.",
                Icon = IssueRegisterBranding.PullFromExcel
            }),
        new PanelLayout(
            "Annotate",
            new CommandButton("MarkSteel", "Mark Steel", Tools, "RalveTor.Tools.MarkSteelCommand")
            {
                ToolTip = "Tag beams and create beam schedules.",
                Icon = "Mark Steel"
            },
            new CommandButton("PanelSchedule", "Panel Schedule", Tools, "RalveTor.Tools.PanelScheduleCommand")
            {
                ToolTip = "Schedule wall panels with class, thickness and area.",
                Icon = "Schedules"
            },
            new CommandButton("SteelSchedule", "Steel Schedule", Tools, "RalveTor.Tools.SteelScheduleCommand")
            {
                ToolTip = "Schedule beams by mark with size, length and quantity.",
                Icon = "Schedules"
            },
            new CommandButton("NameScan", "Name Scan", Tools, "RalveTor.Tools.NameScanCommand")
            {
                ToolTip = "Compare elements and families against the project naming convention.",
                LongDescription = "Lists each element or family whose name does not follow the convention.",
                Icon = "Codes"
            },
            new CommandButton("SetCode", "Set Code", Tools, "RalveTor.Tools.SetCodeCommand")
            {
                ToolTip = "Add a code suffix to keynoted families, with a coordination colour.",
                LongDescription = "The suffix is added to keynoted families in the selection and a coordination colour is applied.",
                Icon = "Codes",
                AvailabilityClass = "RalveTor.Tools.SetCodeAvailability"
            }),
        new PanelLayout(
            "BIMChange",
            new CommandButton("BIMChange", "BIMChange", Tools, "RalveTor.Tools.BimChangeCommand")
            {
                ToolTip = "Mirror selected views, tags and detail annotations across a vertical line.",
                Icon = "BIMChange",
                AvailabilityClass = "RalveTor.Tools.BimChangeAvailability"
            })
    };
}
