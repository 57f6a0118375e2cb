/*
 * Builds the documents, boxes and elements the other test classes run on. Add gives an element its
 * id and category, optionally wraps a Solid as its geometry, and registers it in the document.
 * Sample combines these into the shared model whose counts the export and platform tests assert.
 */
using Autodesk.Revit.DB;

namespace GARBEVEL.Architecture.Tests;

/// <summary>Builds stand-in Revit documents for the tests.</summary>
internal static class StandInModel
{
    public static XYZ P(double x, double y, double z) => new XYZ(x, y, z);

    public static Solid Box(XYZ min, XYZ max)
    {
        // Bottom corners first, going around from min, then the top corners in the same order.
        var c = new[]
        {
            P(min.X, min.Y, min.Z), P(max.X, min.Y, min.Z), P(max.X, max.Y, min.Z), P(min.X, max.Y, min.Z),
            P(min.X, min.Y, max.Z), P(max.X, min.Y, max.Z), P(max.X, max.Y, max.Z), P(min.X, max.Y, max.Z)
        };
        int[][] quads = { new[] { 0, 1, 2, 3 }, new[] { 4, 7, 6, 5 }, new[] { 0, 4, 5, 1 }, new[] { 1, 5, 6, 2 }, new[] { 2, 6, 7, 3 }, new[] { 3, 7, 4, 0 } };
        // Each face quad is split along its first-to-third-corner diagonal into two triangles,
        // twelve per box.
        return new Solid(quads.Select(q => new Face(new Mesh(
            new MeshTriangle(c[q[0]], c[q[1]], c[q[2]]),
            new MeshTriangle(c[q[0]], c[q[2]], c[q[3]])))).ToArray());
    }

    /// <summary>
    /// Leaving geometry null gives an element with no geometry, as the bench and the empty-model
    /// test need. T is returned so callers keep the concrete type.
    /// </summary>
    public static T Add<T>(Document doc, T element, long id, string category, BuiltInCategory builtIn,
        Solid geometry = null, CategoryType type = CategoryType.Model)
        where T : Element
    {
        element.Id = new ElementId(id);
        element.Category = new Category(category, builtIn, type);
        if (geometry != null)
            element.Geometry = new GeometryElement(geometry);
        doc.Elements.Add(element);
        return element;
    }

    /// <summary>
    /// Two identical walls (101, 102), a floor named like a sidewalk (201), a family instance with
    /// a bounding box and no geometry (301, of type 300), an annotation (401) and a view-specific
    /// element (501).
    /// </summary>
    public static Document Sample()
    {
        var doc = new Document("Sample Tower");
        var wall = Add(doc, new Wall { Name = "Basic Wall" }, 101, "Walls", BuiltInCategory.OST_Walls, Box(P(0, 0, 0), P(10, 1, 3)));
        // The export test expects this Mark in the metadata of 101.
        wall.Parameters.Add(new Parameter("Mark", "W-1", builtIn: BuiltInParameter.ALL_MODEL_MARK));
        // Same size as 101 and only moved, so the two count as one shape.
        Add(doc, new Wall { Name = "Basic Wall" }, 102, "Walls", BuiltInCategory.OST_Walls, Box(P(20, 0, 0), P(30, 1, 3)));
        Add(doc, new Floor { Name = "Sidewalk 100mm" }, 201, "Floors", BuiltInCategory.OST_Floors, Box(P(0, -5, 0), P(30, -2, 0.3)));
        var symbol = Add(doc, new FamilySymbol { Name = "Bench 1800", FamilyName = "Bench" }, 300, "Generic Models", BuiltInCategory.OST_GenericModel);
        var bench = Add(doc, new FamilyInstance { Name = "Bench 1800", Symbol = symbol, TypeId = symbol.Id }, 301, "Generic Models", BuiltInCategory.OST_GenericModel);
        // The only extent the bench has, since it gets no geometry.
        bench.BoundingBox = new BoundingBoxXYZ { Min = P(2, 2, 0), Max = P(4, 3, 1) };
        Add(doc, new Element(), 401, "Text Notes", (BuiltInCategory)(-2000300), type: CategoryType.Annotation);
        Add(doc, new Element { ViewSpecific = true }, 501, "Generic Models", BuiltInCategory.OST_GenericModel, Box(P(0, 0, 0), P(1, 1, 1)));
        return doc;
    }
}
