/*
 * Turns the declarative ribbon layout into a Revit ribbon tab. For each panel it finds or creates
 * the panel, then adds a push button for each command whose assembly file exists beside this
 * add-in's own DLL, or a pulldown holding such buttons. Buttons whose assembly is absent are
 * skipped, and their file names are gathered without repeats into the list returned to the caller.
 * Tooltips, descriptions and icons are copied from the layout item, and icons are read from
 * embedded resources of the executing assembly.
 */
using System.IO;
using System.Reflection;
using Autodesk.Revit.UI;
using RalveTor.App.Branding;

namespace RalveTor.App.Ribbon;

/// <summary>
/// Builds the RalveTor ribbon tab from <see cref="RibbonLayout"/>. Every command
/// button names the DLL that holds its command, so switching a tool between
/// preview and real means changing one assembly name in the layout.
/// </summary>
internal static class RibbonBuilder
{
    /// <summary>
    /// Creates the tab, panels and buttons. Returns the assemblies that were
    /// not found in the add-in folder; their buttons are left off the ribbon
    /// rather than failing startup.
    /// </summary>
    public static IList<string> Build(UIControlledApplication application)
    {
        var appAssembly = Assembly.GetExecutingAssembly();
        // If the location has no directory, the folder is empty and Path.Combine later yields a
        // bare file name, which File.Exists resolves against the current directory.
        var folder = Path.GetDirectoryName(appAssembly.Location) ?? string.Empty;
        var missing = new List<string>();

        // The tab has to exist before any panel can be created on it.
        CreateTab(application, RibbonLayout.TabName);

        foreach (var panelLayout in RibbonLayout.Panels)
        {
            var panel = GetOrCreatePanel(application, RibbonLayout.TabName, panelLayout.Name);

            foreach (var item in panelLayout.Items)
            {
                if (item is CommandButton button)
                {
                    // A button is created only when its file exists; otherwise FindAssembly has
                    // already recorded the file name as missing.
                    var path = FindAssembly(folder, button, missing);
                    if (path is not null)
                    {
                        panel.AddItem(CreateButtonData(appAssembly, button, path));
                    }
                }
                else if (item is PulldownLayout pulldown)
                {
                    AddPulldown(appAssembly, panel, pulldown, folder, missing);
                }
            }
        }

        return missing;
    }

    private static string? FindAssembly(string folder, CommandButton button, List<string> missing)
    {
        var path = Path.Combine(folder, button.AssemblyFile);
        if (File.Exists(path))
        {
            return path;
        }

        // Keeps each file name once. For example, if the PlanBoundary DLL is absent, its five
        // Facade Utilities commands all land here, but the list gains a single entry.
        if (!missing.Contains(button.AssemblyFile))
        {
            missing.Add(button.AssemblyFile);
        }

        return null;
    }

    private static void AddPulldown(
        Assembly appAssembly,
        RibbonPanel panel,
        PulldownLayout pulldown,
        string folder,
        List<string> missing)
    {
        var buttons = new List<PushButtonData>();
        foreach (var child in pulldown.Buttons)
        {
            var path = FindAssembly(folder, child, missing);
            if (path is not null)
            {
                buttons.Add(CreateButtonData(appAssembly, child, path));
            }
        }

        // A pulldown whose child assemblies are all missing is left off entirely rather than shown
        // empty.
        if (buttons.Count == 0)
        {
            return;
        }

        var data = new PulldownButtonData(pulldown.Name, pulldown.Text);
        ApplyCommon(appAssembly, data, pulldown);

        // Children are added only after the pulldown is on the panel, because they attach to the
        // returned PulldownButton; if the panel returns anything else, they are dropped.
        if (panel.AddItem(data) is PulldownButton added)
        {
            foreach (var child in buttons)
            {
                added.AddPushButton(child);
            }
        }
    }

    private static void CreateTab(UIControlledApplication application, string tabName)
    {
        try
        {
            application.CreateRibbonTab(tabName);
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException)
        {
            // The tab already exists; reuse it.
        }
    }

    private static RibbonPanel GetOrCreatePanel(
        UIControlledApplication application,
        string tabName,
        string panelName)
    {
        // Reusing a panel with the same name lets Build run against a tab that already has its
        // panels without adding a second copy of each.
        foreach (var panel in application.GetRibbonPanels(tabName))
        {
            if (panel.Name == panelName)
            {
                return panel;
            }
        }

        return application.CreateRibbonPanel(tabName, panelName);
    }

    private static PushButtonData CreateButtonData(
        Assembly appAssembly,
        CommandButton button,
        string assemblyPath)
    {
        // Revit loads the command class from this full path, the add-in folder plus the layout's
        // file name.
        var data = new PushButtonData(button.Name, button.Text, assemblyPath, button.CommandClass);
        ApplyCommon(appAssembly, data, button);

        if (!string.IsNullOrEmpty(button.AvailabilityClass))
        {
            data.AvailabilityClassName = button.AvailabilityClass;
        }

        return data;
    }

    private static void ApplyCommon(Assembly appAssembly, ButtonData data, PanelItem item)
    {
        if (!string.IsNullOrEmpty(item.ToolTip))
        {
            data.ToolTip = item.ToolTip;
        }

        if (!string.IsNullOrEmpty(item.LongDescription))
        {
            data.LongDescription = item.LongDescription;
        }

        if (!string.IsNullOrEmpty(item.Icon))
        {
            // Icon names map to two embedded resources. For example, Icon "Plan Boundary" becomes
            // the resource prefix plus "Plan Boundary.32.png" for the large image and "Plan
            // Boundary.16.png" for the small one; a missing resource leaves that image null.
            data.LargeImage = LoadIcon(appAssembly, item.Icon + ".32.png");
            data.Image = LoadIcon(appAssembly, item.Icon + ".16.png");
        }
    }

    private static System.Windows.Media.ImageSource? LoadIcon(Assembly appAssembly, string fileName)
    {
        var resourceName = SolutionBranding.ResourcePrefix + fileName;

        using var stream = appAssembly.GetManifestResourceStream(resourceName);
        if (stream is null)
        {
            return null;
        }

        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes the whole image during EndInit, so the stream can be disposed when the
        // method returns; Freeze then makes the bitmap immutable and usable from other threads.
        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
}
