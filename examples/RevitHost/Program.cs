// Does Revit's part with the Revit stand-in (stubs/RevitAPI): Revit 2026 starts the add-in, then the
// user presses its "Upload 3D model" button on a small model. The export window opens (Windows only).
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using JallaTo;

var revit = new UIControlledApplication("2026");
Console.WriteLine("OnStartup: " + new GarbevelApp().OnStartup(revit));

var button = revit.GetRibbonPanels("GARBEVEL Architecture").SelectMany(p => p.GetItems()).OfType<PushButton>().Single();
var command = (IExternalCommand)Assembly.LoadFrom(button.AssemblyName).CreateInstance(button.ClassName)!;

var model = new Document("Example House");
Element Place(Element element, long id, string category, BuiltInCategory builtIn, double x, double width)
{
    element.Id = new ElementId(id);
    element.Category = new Category(category, builtIn);
    element.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(x, 0, 0), Max = new XYZ(x + width, 1, 10) };
    return element;
}
model.Elements.Add(Place(new Wall { Name = "Exterior Wall" }, 1, "Walls", BuiltInCategory.OST_Walls, 0, 20));
model.Elements.Add(Place(new Wall { Name = "Exterior Wall" }, 2, "Walls", BuiltInCategory.OST_Walls, 30, 20));
model.Elements.Add(Place(new FamilyInstance { Name = "Front Door" }, 3, "Doors", BuiltInCategory.OST_Doors, 22, 3));

var commandData = new ExternalCommandData { Application = new UIApplication { ActiveUIDocument = new UIDocument(model) } };
var message = "";
Console.WriteLine("Upload 3D model: " + command.Execute(commandData, ref message, new ElementSet()) + " " + message);
