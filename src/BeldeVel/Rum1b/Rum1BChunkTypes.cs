/*
 * Carries data into and out of the RUM 1B chunk encoder. Each input record holds one element's
 * local geometry plus its placement, and each result record holds the encoded bytes with counts,
 * bounds and per-prototype summaries.
 */
namespace BeldeVel.Rum1b;

public sealed class Rum1BElementInput
{
    public string ElementId { get; set; } = "";
    public string Category { get; set; } = "";
    public string MaterialHint { get; set; } = "";
    public IReadOnlyList<float> LocalVertices { get; set; } = Array.Empty<float>();
    public IReadOnlyList<int> Indices { get; set; } = Array.Empty<int>();
    /// <summary>
    /// Optional; when set it is expected to match LocalVertices float for float.
    /// </summary>
    public IReadOnlyList<float>? Normals { get; set; }
    /// <summary>
    /// Twelve floats: three basis columns, then the translation, as produced by the centering
    /// helpers in RumInstancedGeometryV2.
    /// </summary>
    public IReadOnlyList<float> Transform { get; set; } = new float[12];
    public uint Flags { get; set; }
}

public sealed class Rum1BChunkResult
{
    public byte[] Bytes { get; set; } = Array.Empty<byte>();
    public int Prototypes { get; set; }
    public int Instances { get; set; }
    public int UniqueMeshes { get; set; }
    public int Triangles { get; set; }
    public float[] BoundsMin { get; set; } = new float[3];
    public float[] BoundsMax { get; set; } = new float[3];
    public IReadOnlyList<string> ElementIds { get; set; } = Array.Empty<string>();
    public IReadOnlyList<(int Prototype, int Instances, string Material)> PrototypeSummary { get; set; } = Array.Empty<(int, int, string)>();
}
