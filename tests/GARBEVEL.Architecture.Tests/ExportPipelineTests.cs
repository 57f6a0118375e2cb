/*
 * Runs GarbevelExportPipeline on StandInModel documents, each into a new folder, and reads back
 * what it writes: a chunk index, a binary and a stats JSON per discipline, and metadata and
 * geometry JSON with gzip copies. StatsIds lists the element_ids of one discipline's stats file,
 * which shows both which elements a chunk holds and their order.
 */
using System.IO.Compression;
using Autodesk.Revit.DB;
using JallaTo.Services;
using Newtonsoft.Json.Linq;
using Xunit;
using static GARBEVEL.Architecture.Tests.StandInModel;

namespace GARBEVEL.Architecture.Tests;

public class ExportPipelineTests
{
    private static (GarbevelExportResult Result, string Folder) Export(Document doc)
    {
        var folder = TestEnvironment.NewFolder();
        var result = GarbevelExportPipeline.Run(doc, new GarbevelExportSettings { ExportDirectory = folder }, null);
        return (result, folder);
    }

    private static string[] StatsIds(string folder, string prefix, string discipline) =>
        JObject.Parse(File.ReadAllText(Path.Combine(folder, prefix + "_" + discipline + ".rum1b.json")))["element_ids"]!
            .Select(t => (string)t).ToArray();

    [Fact]
    public void Export_writes_chunks_by_discipline_metadata_and_geometry_stub()
    {
        // Of Sample's six elements, the annotation 401 and the view-specific 501 are left out, so
        // four export. The bench 301, with a bounding box and no geometry, is expected to be the
        // one placeholder.
        var (result, folder) = Export(Sample());

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(4, result.ElementCount);
        Assert.Equal(1, result.PlaceholderCount);
        Assert.StartsWith("Sample Tower_", result.ExportPrefix);

        var index = JObject.Parse(File.ReadAllText(result.ChunksIndexPath));
        Assert.Equal(2, (int)index["chunk_total"]!);
        Assert.Equal(new[] { result.ExportPrefix + "_arch.rum1b", result.ExportPrefix + "_gen.rum1b" },
            index["chunks"]!.Select(c => (string)c["bin"]).OrderBy(b => b));
        var arch = JObject.Parse(File.ReadAllText(Path.Combine(folder, result.ExportPrefix + "_arch.rum1b.json")));
        // Walls 101 and 102 are the same box 20 units apart, so they share one prototype as two
        // instances. The floor is the one unique mesh.
        Assert.Equal(1, (int)arch["prototypes"]!);
        Assert.Equal(2, (int)arch["instances"]!);
        Assert.Equal(1, (int)arch["unique_meshes"]!);
        // The sidewalk floor 201 follows the walls, as the site-ordering test below also expects.
        Assert.Equal(new[] { "101", "102", "201" }, StatsIds(folder, result.ExportPrefix, "arch"));
        Assert.Equal(new[] { "301" }, StatsIds(folder, result.ExportPrefix, "gen"));
        // The binary is expected to start with the ASCII bytes RCH1.
        Assert.Equal("RCH1"u8.ToArray(), File.ReadAllBytes(Path.Combine(folder, result.ExportPrefix + "_arch.rum1b")).Take(4));

        var metadataPath = Path.Combine(folder, result.ExportPrefix + "_Metadata.json");
        var metadata = JObject.Parse(File.ReadAllText(metadataPath));
        Assert.Equal(4, (int)metadata["element_count"]!);
        Assert.Equal(1, (int)metadata["placeholder_count"]!);
        Assert.Equal(new[] { "101", "102", "201", "301" },
            ((JObject)metadata["by_element_id"]!).Properties().Select(p => p.Name).OrderBy(n => n));
        Assert.Equal("W-1", (string)metadata["by_element_id"]!["101"]!["parameters"]!["Mark"]);
        // The gzip copy must hold exactly the plain file's text.
        Assert.Equal(File.ReadAllText(metadataPath), Gunzip(metadataPath + ".gz"));

        var geometryPath = Path.Combine(folder, result.ExportPrefix + "_Geometry.json");
        Assert.Equal("rum_geometry_hybrid_v1", (string)JObject.Parse(Gunzip(geometryPath + ".gz"))["schema"]);
        Assert.True(File.Exists(geometryPath));
    }

    [Fact]
    public void A_model_without_geometry_fails_before_writing_files()
    {
        var doc = new Document("Empty");
        // A wall with a category but neither geometry nor a bounding box leaves nothing to upload.
        Add(doc, new Wall(), 1, "Walls", BuiltInCategory.OST_Walls);

        var (result, folder) = Export(doc);

        Assert.False(result.Success);
        Assert.Equal("This model has no 3D geometry we can upload. Add visible building elements and try again.", result.ErrorMessage);
        // The check runs before any writing, so the folder stays empty.
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public void Site_and_hardscape_elements_are_recorded_after_the_others()
    {
        var doc = new Document("Site");
        Add(doc, new Floor { Name = "Sidewalk" }, 1, "Floors", BuiltInCategory.OST_Floors, Box(P(0, 0, 0), P(5, 5, 1)));
        Add(doc, new Wall(), 2, "Walls", BuiltInCategory.OST_Walls, Box(P(0, 0, 0), P(1, 2, 3)));
        Add(doc, new Floor { Name = "Level 1 slab" }, 3, "Floors", BuiltInCategory.OST_Floors, Box(P(0, 0, 0), P(7, 7, 1)));

        var (result, folder) = Export(doc);

        Assert.True(result.Success, result.ErrorMessage);
        // The sidewalk floor, id 1, comes last, after the wall and an ordinary floor, so site
        // elements go after the rest whatever their id.
        Assert.Equal(new[] { "2", "3", "1" }, StatsIds(folder, result.ExportPrefix, "arch"));
    }

    private static string Gunzip(string path)
    {
        // Disposing the GZipStream also closes the file stream it wraps.
        using var gzip = new GZipStream(File.OpenRead(path), CompressionMode.Decompress);
        using var reader = new StreamReader(gzip);
        return reader.ReadToEnd();
    }
}
