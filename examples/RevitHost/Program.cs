// The host's part, played here because Revit is not on this machine: read the add-in manifest,
// load the assembly it names, start the application with the stand-in UIControlledApplication,
// print the ribbon it built, run one command class (named on the command line) over an empty
// document, then shut down. Every TaskDialog shown is printed by the stand-in.
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

var folder = AppContext.BaseDirectory;
var addIn = XDocument.Load(Path.Combine(folder, "RalveTor.addin")).Descendants("AddIn").First();
var assembly = Assembly.LoadFrom(Path.Combine(folder, addIn.Element("Assembly")!.Value));
var application = (IExternalApplication)assembly.CreateInstance(addIn.Element("FullClassName")!.Value)!;

var host = new UIControlledApplication();
Console.WriteLine("OnStartup: " + application.OnStartup(host));
foreach (var tab in host.TabNames)
{
    Console.WriteLine("Tab " + tab);
    foreach (var panel in host.GetRibbonPanels(tab))
    {
        Console.WriteLine("  Panel " + panel.Name);
        foreach (var item in panel.Items)
        {
            Console.WriteLine("    " + item.Name + (item is PushButton button ? " -> " + button.ClassName : string.Empty));
            if (item is PulldownButton pulldown)
            {
                foreach (var child in pulldown.Items)
                {
                    Console.WriteLine("      " + child.Name + " -> " + child.ClassName);
                }
            }
        }
    }
}

if (args.Length > 0)
{
    var command = (IExternalCommand)Activator.CreateInstance(assembly.GetType(args[0], throwOnError: true)!)!;
    var data = new ExternalCommandData(new UIApplication(new Document()));
    var message = string.Empty;
    Console.WriteLine(args[0] + ": " + command.Execute(data, ref message, new ElementSet()) + " " + message);
}

Console.WriteLine("OnShutdown: " + application.OnShutdown(host));
