/*
 * Checks that RumMeshBinaryV1 decodes one triangle from three payload forms, and that Rum1BEncoder
 * shares identical shapes within a chunk. The triangle lies in the z = 0 plane with normals along
 * +z. Each form must decode to exactly the same vertices, indices and normals.
 */
using System.IO.Compression;
using BeldeVel;
using BeldeVel.Rum1b;
using Xunit;

namespace GARBEVEL.Architecture.Tests;

public class RumEncodingTests
{
    private static readonly float[] Triangle = { 0, 0, 0, 1, 0, 0, 0, 1, 0 };
    private static readonly float[] Normals = { 0, 0, 1, 0, 0, 1, 0, 0, 1 };
    private static readonly int[] Indices = { 0, 1, 2 };

    [Fact]
    public void Decodes_plain_gzipped_and_legacy_payloads()
    {
        var plain = RumMeshBinaryV1.EncodeBase64(Triangle, Indices, Normals);
        var raw = Convert.FromBase64String(plain);
        using var zipped = new MemoryStream();
        using (var gzip = new GZipStream(zipped, CompressionLevel.Fastest, leaveOpen: true))
            gzip.Write(raw);
        // A hand-written older layout: a four-byte header, the int 1, the vertex and index counts,
        // then vertices, indices and normals.
        using var legacy = new MemoryStream();
        using (var writer = new BinaryWriter(legacy, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(new byte[] { 0x52, 0x4D, 0x42, 0x01 });
            writer.Write(1);
            writer.Write(Triangle.Length);
            writer.Write(Indices.Length);
            foreach (var f in Triangle) writer.Write(f);
            foreach (var i in Indices) writer.Write(i);
            foreach (var f in Normals) writer.Write(f);
        }

        foreach (var payload in new[] { plain, Convert.ToBase64String(zipped.ToArray()), Convert.ToBase64String(legacy.ToArray()) })
        {
            Assert.True(RumMeshBinaryV1.TryDecodeBase64(payload, out var v, out var i, out var n));
            Assert.Equal(Triangle, v);
            Assert.Equal(Indices, i);
            Assert.Equal(Normals, n);
        }

        // Losing the last four bytes, or text that is not base64, must make the call return false
        // rather than throw.
        Assert.False(RumMeshBinaryV1.TryDecodeBase64(Convert.ToBase64String(raw.Take(raw.Length - 4).ToArray()), out _, out _, out _));
        Assert.False(RumMeshBinaryV1.TryDecodeBase64("not base64!", out _, out _, out _));
    }

    /// <summary>
    /// size scales the triangle and dx shifts its x coordinates in local space. moveX only moves
    /// the instance, through the transform's last three values.
    /// </summary>
    private static Rum1BElementInput Input(string id, float dx, float size = 1, float moveX = 0) => new()
    {
        ElementId = id,
        Category = "Walls",
        LocalVertices = Triangle.Select((v, k) => v * size + (k % 3 == 0 ? dx : 0)).ToArray(),
        Indices = Indices,
        Normals = Normals,
        Transform = new float[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, moveX, 0, 0 },
        Flags = 1
    };

    [Fact]
    public void Identical_shapes_become_one_prototype_with_instances()
    {
        // "d" has a's shape offset in its own local space: sharing a's geometry would misplace it.
        var elements = new[] { Input("a", 0), Input("b", 0, moveX: 50), Input("c", 0, size: 2), Input("d", 50) };

        // a and b share a shape, giving one prototype with two instances. c, at twice the size,
        // and d, offset locally, stay as two unique meshes. Bounds reach x 51 from the far corners
        // of b and d, and y 2 from c.
        var chunk = Rum1BEncoder.BuildChunk(elements, 0.3048);

        Assert.Equal(1, chunk.Prototypes);
        Assert.Equal(2, chunk.Instances);
        Assert.Equal(2, chunk.UniqueMeshes);
        Assert.Equal(4, chunk.Triangles);
        Assert.Equal(new[] { "a", "b", "c", "d" }, chunk.ElementIds);
        Assert.Equal(new float[] { 0, 0, 0 }, chunk.BoundsMin);
        Assert.Equal(new float[] { 51, 2, 0 }, chunk.BoundsMax);
        Assert.True(Rum1BEncoder.BuildChunk(elements, includeNormals: false).Bytes.Length < chunk.Bytes.Length);
    }
}
