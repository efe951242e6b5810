// Stand-in for Revit's part of a session, written for this project: it reads the add-in manifest,
// loads the add-in's application and runs its OnStartup on a stand-in Revit session with a small
// model, then presses the ribbon button the add-in added, and reports a command failure the way
// Revit's "External Tool Failure" dialog does. WPF cannot open a window on this machine, so here
// the run ends at the command's window.
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

var manifest = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "ObneTix.addin")).Root!.Element("AddIn")!;
var assemblyPath = Path.Combine(AppContext.BaseDirectory, Path.GetFileName(manifest.Element("Assembly")!.Value.Replace('\\', '/')));
var className = manifest.Element("FullClassName")!.Value;

// A small model: two levels, four columns and the beams between their tops.
var document = new Document("Example Model");
document.AddLevel("Level 1", 0);
document.AddLevel("Level 2", 12);
var columnType = document.AddFamilySymbol(BuiltInCategory.OST_StructuralColumns, "HSS6X6X3/8");
var beamType = document.AddFamilySymbol(BuiltInCategory.OST_StructuralFraming, "W12X26");
document.AddConnectionType("Shear plate");
document.AddConnectionType("Generic Connection");
var corners = new[] { new XYZ(0, 0, 0), new XYZ(20, 0, 0), new XYZ(20, 20, 0), new XYZ(0, 20, 0) };
foreach (var corner in corners)
    document.AddFamilyInstance(columnType, corner, corner + new XYZ(0, 0, 12));
for (var index = 0; index < corners.Length; index++)
    document.AddFamilyInstance(beamType, corners[index] + new XYZ(0, 0, 12), corners[(index + 1) % corners.Length] + new XYZ(0, 0, 12));

var session = new UIControlledApplication(new UIApplication(document));
Console.WriteLine($"Revit: loading {className} from {assemblyPath}");
var application = (IExternalApplication)Activator.CreateInstance(Assembly.LoadFrom(assemblyPath).GetType(className, throwOnError: true)!)!;
Console.WriteLine($"Revit: {className}.OnStartup: {application.OnStartup(session)}");

foreach (var button in session.GetRibbonPanels("Add-Ins").SelectMany(panel => panel.GetItems()).OfType<PushButton>())
{
    Console.WriteLine($"Revit: ribbon button \"{button.Name}\" pressed");
    try
    {
        Console.WriteLine($"Revit: command result: {button.Click()}");
    }
    catch (Exception exception)
    {
        var cause = exception is TargetInvocationException { InnerException: { } inner } ? inner : exception;
        Console.WriteLine("Revit: External Tool Failure");
        Console.WriteLine($"  Revit encountered a {cause.GetType().FullName}: {cause.Message}");
    }
}
