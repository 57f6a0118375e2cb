/*
 * Checks, on single elements built in memory, which elements the export keeps, how site hardscape
 * is told apart, how metadata values are chosen and formatted, and how instanced symbol geometry
 * lands in world space. Make only attaches a category and returns the same instance, since the
 * filter and geometry calls take the element alone. The metadata test instead registers a type and
 * a wall in one Document and passes that document to Extract.
 */
using Autodesk.Revit.DB;
using BeldeVel;
using JallaTo.Services;
using Xunit;
using static GARBEVEL.Architecture.Tests.StandInModel;

namespace GARBEVEL.Architecture.Tests;

public class ElementRulesTests
{
    private static Element Make(Element element, string category, BuiltInCategory builtIn, CategoryType type = CategoryType.Model)
    {
        element.Category = new Category(category, builtIn, type);
        return element;
    }

    [Fact]
    public void The_filter_keeps_model_elements_only()
    {
        // The first element passes. Each later one changes one thing and is rejected: no category,
        // view-specific, a Material, an annotation or internal category type, the Levels category,
        // and two whose built-in category is a raw number.
        Assert.True(GarbevelElementFilter.ShouldExport(Make(new Wall(), "Walls", BuiltInCategory.OST_Walls)));
        Assert.False(GarbevelElementFilter.ShouldExport(new Wall()));
        Assert.False(GarbevelElementFilter.ShouldExport(Make(new Wall { ViewSpecific = true }, "Walls", BuiltInCategory.OST_Walls)));
        Assert.False(GarbevelElementFilter.ShouldExport(Make(new Material(), "Walls", BuiltInCategory.OST_Walls)));
        Assert.False(GarbevelElementFilter.ShouldExport(Make(new Element(), "Dimensions", (BuiltInCategory)(-2000260), CategoryType.Annotation)));
        Assert.False(GarbevelElementFilter.ShouldExport(Make(new Element(), "Analytical", (BuiltInCategory)(-2009000), CategoryType.Internal)));
        Assert.False(GarbevelElementFilter.ShouldExport(Make(new Element(), "Levels", BuiltInCategory.OST_Levels)));
        Assert.False(GarbevelElementFilter.ShouldExport(Make(new Element(), "Lines", (BuiltInCategory)(-2000560))));
        Assert.False(GarbevelElementFilter.ShouldExport(Make(new Element(), "Áreas de planta", (BuiltInCategory)(-1))));
    }

    [Fact]
    public void Hardscape_is_told_from_planting_topography_and_grass_names()
    {
        // The Parking category counts on its own. For Generic Models the name decides, and a grass
        // name rejects even when it also says Paving. A Toposolid is rejected whatever its name.
        Assert.True(GarbevelElementFilter.IsHardscapeElement(Make(new Element(), "Parking", BuiltInCategory.OST_Parking)));
        Assert.True(GarbevelElementFilter.IsHardscapeElement(Make(new Element { Name = "SITE-Curb" }, "Generic Models", BuiltInCategory.OST_GenericModel)));
        Assert.False(GarbevelElementFilter.IsHardscapeElement(Make(new Element { Name = "LAND-GRASS" }, "Generic Models", BuiltInCategory.OST_GenericModel)));
        Assert.False(GarbevelElementFilter.IsHardscapeElement(Make(new Element { Name = "Paving grass" }, "Generic Models", BuiltInCategory.OST_GenericModel)));
        Assert.False(GarbevelElementFilter.IsHardscapeElement(Make(new Element { Name = "Paving" }, "Toposolid", BuiltInCategory.OST_Toposolid)));
        Assert.True(GarbevelElementFilter.IsSiteHardscapeFloor(Make(new Floor { Name = "Driveway" }, "Floors", BuiltInCategory.OST_Floors)));
        // Same name as the floor above, so the element kind, not only the name, decides.
        Assert.False(GarbevelElementFilter.IsSiteHardscapeFloor(Make(new Wall { Name = "Driveway" }, "Walls", BuiltInCategory.OST_Walls)));
    }

    [Fact]
    public void Metadata_prefers_built_in_and_instance_values_and_falls_back_by_name()
    {
        var doc = new Document("Meta");
        var type = Add(doc, new ElementType { Name = "Generic 200" }, 10, "Walls", BuiltInCategory.OST_Walls);
        // The wall has no mark of its own, so Mark is expected to come from this type mark.
        type.Parameters.Add(new Parameter("Type Mark", "T-9", builtIn: BuiltInParameter.ALL_MODEL_TYPE_MARK));
        type.Parameters.Add(new Parameter("Description", "Type description", builtIn: BuiltInParameter.ALL_MODEL_DESCRIPTION));
        type.Parameters.Add(new Parameter("Keynote", "K-1", groupTypeId: GroupTypeId.IdentityData));
        var wall = Add(doc, new Wall { Name = "Wall", TypeId = type.Id }, 11, "Walls", BuiltInCategory.OST_Walls);
        // Description is set three ways: on the type, as a built-in on the wall, and as a
        // same-named Identity Data parameter. The wall's built-in value is the one expected.
        wall.Parameters.Add(new Parameter("Description", "Instance description", builtIn: BuiltInParameter.ALL_MODEL_DESCRIPTION));
        // Expected under the Comments key, so this Spanish parameter name must map to the English
        // key.
        wall.Parameters.Add(new Parameter("Comentarios", "Spanish comment"));
        // A number with no display text is expected as 12.5000, with four decimals. Volume below
        // has display text, which is used as is.
        wall.Parameters.Add(new Parameter("Area", 12.5, builtIn: BuiltInParameter.HOST_AREA_COMPUTED));
        wall.Parameters.Add(new Parameter("Volume", 3.0, "3.00 m³", BuiltInParameter.HOST_VOLUME_COMPUTED));
        wall.Parameters.Add(new Parameter("Description", "Identity description", groupTypeId: GroupTypeId.IdentityData));
        // An ElementId value is expected as its number, 77.
        wall.Parameters.Add(new Parameter("Phase", new ElementId(77), groupTypeId: GroupTypeId.IdentityData));

        var parameters = GarbevelMetadataExtractor.Extract(wall, doc).Parameters;

        Assert.Equal("Instance description", parameters["Description"]);
        Assert.Equal("Spanish comment", parameters["Comments"]);
        Assert.Equal("12.5000", parameters["Area"]);
        Assert.Equal("3.00 m³", parameters["Volume"]);
        Assert.Equal("77", parameters["Phase"]);
        Assert.Equal("T-9", parameters["Mark"]);
        Assert.Equal("K-1", parameters["Keynote"]);
        Assert.Equal("Generic 200", parameters["Type Name"]);
    }

    [Fact]
    public void Symbol_geometry_is_placed_by_its_transform_in_y_up_coordinates()
    {
        var symbol = new GeometryElement(new Mesh(new MeshTriangle(P(0, 0, 0), P(1, 0, 0), P(0, 1, 0))));
        // A quarter turn about Z. (0,1,0) goes to (-1,0,0), plus the origin gives (9,20,30),
        // written as (9,30,-20), the last expected vertex.
        var quarterTurn = new Transform { BasisX = P(0, 1, 0), BasisY = P(-1, 0, 0), Origin = P(10, 20, 30) };
        var element = Make(new FamilyInstance { Geometry = new GeometryElement(new GeometryInstance(symbol, quarterTurn)) },
            "Generic Models", BuiltInCategory.OST_GenericModel);

        var meshes = GarbevelGeometryExtractor.ExtractWorldMeshes(element, new Options());

        // (1,0,0) turns to (0,1,0), moves to (10,21,30) and is written as (x, z, -y).
        Assert.Equal(new float[] { 10, 30, -20, 10, 30, -21, 9, 30, -20 }, Assert.Single(meshes).vertices);
    }
}
