/*
 * Runs as the Revit add-in entry point. On startup it builds the ribbon, warns about any command
 * assemblies it could not find, then starts licensing and the void guard; on shutdown it stops
 * both. Only a failure while building the ribbon fails the load, because the licensing and guard
 * starters catch their own exceptions.
 */
using Autodesk.Revit.UI;
using RalveTor.App.Guards;
using RalveTor.App.Ribbon;
using RalveTor.Licensing;

namespace RalveTor.App;

/// <summary>
/// Loaded by addin RalveTor.addin. Builds the RalveTor ribbon tab and boots the
/// runtime licensing service.
/// </summary>
public class RalvetorApplication : IExternalApplication
{
    private const string Title = "RalveTor";

    public Result OnStartup(UIControlledApplication application)
    {
        try
        {
            var missing = RibbonBuilder.Build(application);
            // Missing assemblies are reported here but do not fail startup; their buttons are
            // simply absent from the ribbon.
            if (missing.Count > 0)
            {
                TaskDialog.Show(
                    Title,
                    "These commands were not found and were left out of the ribbon:" + System.Environment.NewLine + System.Environment.NewLine +
                    string.Join(System.Environment.NewLine, missing));
            }

            StartLicensing();
            StartVoidGuard(application);
            return Result.Succeeded;
        }
        catch (System.Exception ex)
        {
            // Shows the exception type and message, puts the full stack trace in the expandable
            // section, and then returns Failed.
            new TaskDialog(Title)
            {
                MainInstruction = "RalveTor failed to load.",
                MainContent = ex.GetType().FullName + ": " + ex.Message,
                ExpandedContent = ex.ToString()
            }.Show();
            return Result.Failed;
        }
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        // Each stop call has its own try block, so a failure in the guard still lets licensing
        // shut down, and shutdown reports success either way.
        try { VoidGuard.Stop(application); } catch (System.Exception) { }
        try { LicenseService.Shutdown(); } catch (System.Exception) { }
        return Result.Succeeded;
    }

    private static void StartVoidGuard(UIControlledApplication application)
    {
        try { VoidGuard.Start(application); }
        catch (System.Exception) { /* never let the guard block startup */ }
    }

    private static void StartLicensing()
    {
        try { LicenseService.Start(); }
        catch (System.Exception) { /* licensing must never block Revit */ }
    }
}
