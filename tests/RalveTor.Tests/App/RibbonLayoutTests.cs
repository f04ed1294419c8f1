/*
 * This test holds the ribbon layout and the App assembly's command classes in step, both ways.
 * Each button served by this assembly must name a real IExternalCommand and, if it has one, a real
 * IExternalCommandAvailability. In turn, every concrete IExternalCommand type in the assembly must
 * appear on some button.
 */
using System.Reflection;
using Autodesk.Revit.UI;
using RalveTor.App;
using RalveTor.App.Ribbon;

namespace RalveTor.Tests.App;

public class RibbonLayoutTests
{
    private const string AppAssembly = "RalveTor.App.dll";

    // The AI Builder entry names a tool of a larger program that is not in this code base.
    private const string AgentChat = "RalveTor.App.Tools.AgentChatCommand";

    [Fact]
    public void EveryButtonOfThisAssemblyResolvesToItsCommandAndAvailability()
    {
        var assembly = typeof(RalvetorApplication).Assembly;
        // Pulldowns are flattened into their buttons. Any other item is cast to CommandButton, so
        // a new kind of ribbon item would throw here.
        var buttons = RibbonLayout.Panels
            .SelectMany(panel => panel.Items)
            .SelectMany(item => item is PulldownLayout pulldown ? pulldown.Buttons : new[] { (CommandButton)item })
            .Where(button => button.AssemblyFile == AppAssembly && button.CommandClass != AgentChat)
            .ToList();

        foreach (var button in buttons)
        {
            // A misspelt class name makes GetType return null, and IsAssignableFrom(null) is
            // false, so the assertion fails with the class name as its message.
            Assert.True(typeof(IExternalCommand).IsAssignableFrom(assembly.GetType(button.CommandClass)), button.CommandClass);
            if (button.AvailabilityClass is not null)
            {
                Assert.True(typeof(IExternalCommandAvailability).IsAssignableFrom(assembly.GetType(button.AvailabilityClass)), button.AvailabilityClass);
            }
        }

        // Window classes cannot load without WPF; every other type still comes back.
        Type?[] types;
        try { types = assembly.GetTypes(); }
        catch (ReflectionTypeLoadException e) { types = e.Types; }

        var commands = types
            .Where(type => type is not null && typeof(IExternalCommand).IsAssignableFrom(type) && !type.IsAbstract)
            .Select(type => type!.FullName)
            .ToList();
        // A concrete command with no button fails here, naming that command.
        Assert.All(commands, command => Assert.Contains(buttons, button => button.CommandClass == command));
    }
}
