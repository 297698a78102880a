// A stand-in for the Revit program, doing Revit's part and no more: it opens the model file named
// on its command line (none: no document is open), loads the commands of the .addin manifests
// beside it, and runs the one whose number is read from standard input, until an empty line or
// the end of the input.
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

var app = new UIApplication(new Application());
if (args.Length > 0) app.OpenAndActivateDocument(args[0]);
var commands = Directory.GetFiles(AppContext.BaseDirectory, "*.addin").Order()
    .SelectMany(f => XDocument.Load(f).Root!.Elements("AddIn"))
    .Where(a => (string?)a.Attribute("Type") == "Command")
    .ToList();

object Create(XElement addIn, string className) =>
    Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, (string)addIn.Element("Assembly")!))
        .GetType(className, true)!.GetConstructor(Type.EmptyTypes)!.Invoke(null);

// As Revit does: a command that names an availability class runs when that class allows it; one
// that names none runs only with a document open.
bool Available(XElement addIn) => addIn.Element("AvailabilityClassName") is { } availability
    ? ((IExternalCommandAvailability)Create(addIn, availability.Value)).IsCommandAvailable(app, new CategorySet())
    : app.ActiveUIDocument != null;

while (true)
{
    Console.WriteLine(app.ActiveUIDocument is { } open ? $"Revit (stand-in) · {open.Document.Title}" : "Revit (stand-in) · no model open");
    for (var i = 0; i < commands.Count; i++)
        Console.WriteLine($"  {i + 1}. {commands[i].Element("Text")?.Value}{(Available(commands[i]) ? "" : " (not available)")}");
    Console.Write("Command number, or an empty line to quit: ");
    var line = Console.ReadLine();
    if (string.IsNullOrWhiteSpace(line)) return;
    if (!int.TryParse(line, out var n) || n < 1 || n > commands.Count || !Available(commands[n - 1])) continue;

    var command = (IExternalCommand)Create(commands[n - 1], commands[n - 1].Element("FullClassName")!.Value);
    var message = "";
    var result = command.Execute(new ExternalCommandData(app), ref message, new ElementSet());
    Console.WriteLine($"Result: {result}{(result == Result.Failed ? " · " + message : "")}");
}
