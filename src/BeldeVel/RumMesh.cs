/*
 * Converts triangle meshes between in-memory lists and a Base64 binary payload, and derives smooth
 * per-vertex normals. RumMesh carries flat position, index and normal lists plus an optional
 * Base64 copy of the binary form. Encoding writes a RUM1 header and arrays through BinaryWriter,
 * which is little-endian, then Base64-encodes the bytes. Decoding runs Base64 to bytes, unwraps
 * one GZip layer when the gzip header is present, then picks the RUM1 or legacy RMB1 reader by the
 * leading four bytes; every failure returns false with null outputs rather than throwing.
 * ComputeSmoothNormals yields normals in the exact shape EncodeBase64 requires.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace BeldeVel
{
    /// <summary>
    /// Canonical triangle mesh for assets and 3D viewer (JSON + optional RUM1).
    /// </summary>
    public class RumMesh
    {
        /// <summary>Flat xyz positions (Revit feet).</summary>
        public List<float> vertices { get; set; }
        /// <summary>
        /// ComputeSmoothNormals reads these as vertex numbers, three per triangle, and multiplies
        /// each by 3 to reach that vertex's xyz floats.
        /// </summary>
        public List<int> indices { get; set; }
        /// <summary>One (nx,ny,nz) per vertex; unit length. Optional; payloads without normals are still valid.</summary>
        public List<float> normals { get; set; }
        /// <summary>
        /// Optional uncompressed RUM1 bytes, Base64 (standard). Servers may compress for storage;
        /// this field is always plain RUM1 when present.
        /// </summary>
        public string rumBinaryV1 { get; set; }
    }

    /// <summary>
    /// RUM1: magic "RUM1", int32 version (1), int32 vertexCount, int32 indexCount, int32 flags (bit0 = normals),
    /// float32[3*v] positions, int32[i] indices, optional float32[3*v] normals. Little-endian; no compression.
    /// </summary>
    public static class RumMeshBinaryV1
    {
        /// <summary>
        /// Checked as a prefix by MatchesMagic for dispatch, then re-read byte by byte inside
        /// TryDecodeRum1.
        /// </summary>
        private static readonly byte[] MagicRum1 = { 0x52, 0x55, 0x4D, 0x31 };
        private static readonly byte[] MagicRmb1 = { 0x52, 0x4D, 0x42, 0x01 };

        /// <returns>Uncompressed RUM1 bytes as Base64, or null if invalid.</returns>
        public static string EncodeBase64(
            IReadOnlyList<float> vertices,
            IReadOnlyList<int> indices,
            IReadOnlyList<float> normals)
        {
            // All three lists are required, so a mesh without normals cannot be encoded here; the
            // flags field below is therefore always written as 1.
            if (vertices == null || indices == null || normals == null)
                return null;
            // Normals must match positions float for float. The index count is not checked for a
            // multiple of 3 or against the vertex count.
            if (vertices.Count < 3 || indices.Count < 3 || normals.Count != vertices.Count)
                return null;
            if (vertices.Count % 3 != 0)
                return null;
            // The header stores vertices, not floats: 9 floats give vertC = 3. The legacy RMB1
            // header stores the float count instead.
            int vertC = vertices.Count / 3;
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                // Written one byte at a time so the magic lands as four raw bytes, not as an
                // int32.
                for (int i = 0; i < MagicRum1.Length; i++)
                    bw.Write(MagicRum1[i]);
                bw.Write(1);
                bw.Write(vertC);
                bw.Write(indices.Count);
                bw.Write(1); // flags: has normals
                for (int i = 0; i < vertices.Count; i++)
                    bw.Write(vertices[i]);
                for (int i = 0; i < indices.Count; i++)
                    bw.Write(indices[i]);
                for (int i = 0; i < normals.Count; i++)
                    bw.Write(normals[i]);
                // Size is a 20-byte header plus 12 bytes per vertex for positions, 4 per index and
                // 12 per vertex for normals; one triangle gives 20 + 36 + 12 + 36 = 104 bytes.
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>Accepts GZip-wrapped RUM1, plain RUM1, or legacy RMB1 (version byte = 1).</summary>
        public static bool TryDecodeBase64(
            string base64,
            out List<float> vertices,
            out List<int> indices,
            out List<float> normals)
        {
            vertices = null;
            indices = null;
            normals = null;
            if (string.IsNullOrWhiteSpace(base64))
                return false;
            byte[] raw;
            try
            {
                // Surrounding whitespace is trimmed first; a malformed string throws
                // FormatException, which is caught and turned into false.
                raw = Convert.FromBase64String(base64.Trim());
            }
            catch
            {
                return false;
            }

            return TryDecodePayload(raw, out vertices, out indices, out normals);
        }

        private static bool TryDecodePayload(
            byte[] raw,
            out List<float> vertices,
            out List<int> indices,
            out List<float> normals)
        {
            vertices = null;
            indices = null;
            normals = null;
            // 16 bytes is the smallest RMB1 header (magic plus three int32s). The check runs
            // before decompression, so it applies to the compressed size when the input is
            // gzipped.
            if (raw == null || raw.Length < 16)
                return false;

            // 0x1f 0x8b is the standard gzip header.
            if (raw.Length >= 2 && raw[0] == 0x1f && raw[1] == 0x8b)
            {
                try
                {
                    using (var msIn = new MemoryStream(raw))
                    using (var gz = new GZipStream(msIn, CompressionMode.Decompress))
                    using (var msOut = new MemoryStream())
                    {
                        gz.CopyTo(msOut);
                        // The decompressed bytes replace raw so the magic checks below see the
                        // inner payload; a short result is left to each reader's own length check
                        // or caught exception.
                        raw = msOut.ToArray();
                    }
                }
                catch
                {
                    return false;
                }
            }

            // Only one gzip layer is removed; anything else falls through to false.
            if (MatchesMagic(raw, MagicRum1))
                return TryDecodeRum1(raw, out vertices, out indices, out normals);
            if (MatchesMagic(raw, MagicRmb1))
                return TryDecodeLegacyRmb1(raw, out vertices, out indices, out normals);
            return false;
        }

        private static bool MatchesMagic(byte[] raw, byte[] magic)
        {
            if (raw == null || magic == null || raw.Length < magic.Length)
                return false;
            for (int i = 0; i < magic.Length; i++)
            {
                if (raw[i] != magic[i])
                    return false;
            }
            return true;
        }

        private static bool TryDecodeRum1(
            byte[] raw,
            out List<float> vertices,
            out List<int> indices,
            out List<float> normals)
        {
            vertices = null;
            indices = null;
            normals = null;
            // Four magic bytes plus four int32 header fields.
            if (raw.Length < 4 + 16)
                return false;
            try
            {
                using (var ms = new MemoryStream(raw))
                using (var br = new BinaryReader(ms, Encoding.UTF8, leaveOpen: false))
                {
                    for (int i = 0; i < MagicRum1.Length; i++)
                    {
                        if (br.ReadByte() != MagicRum1[i])
                            return false;
                    }
                    int version = br.ReadInt32();
                    if (version != 1)
                        return false;
                    int vertexCount = br.ReadInt32();
                    int indexCount = br.ReadInt32();
                    int flags = br.ReadInt32();
                    // Negative or zero counts are rejected here, before they reach the size
                    // arithmetic.
                    if (vertexCount < 1 || indexCount < 3)
                        return false;
                    // Only bit 0 is read; other flag bits are ignored.
                    bool hasNormals = (flags & 1) == 1;
                    // Computed in long because vertexCount * 3 and the byte totals can exceed int
                    // range for large header values.
                    long floatCountLong = (long)vertexCount * 3;
                    long requiredBytes = floatCountLong * sizeof(float)
                        + (long)indexCount * sizeof(int)
                        + (hasNormals ? floatCountLong * sizeof(float) : 0L);
                    // A truncated payload or an inflated header fails here before any list is
                    // allocated. Example: 3 vertices, 3 indices and normals need 36 + 12 + 36 = 84
                    // bytes after the 20-byte header.
                    if (requiredBytes > ms.Length - ms.Position)
                        return false;
                    // This cast cannot overflow: the check above keeps floatCount * 4 within the
                    // stream's remaining length.
                    int floatCount = (int)floatCountLong;
                    vertices = new List<float>(floatCount);
                    for (int i = 0; i < floatCount; i++)
                        vertices.Add(br.ReadSingle());
                    indices = new List<int>(indexCount);
                    for (int i = 0; i < indexCount; i++)
                        indices.Add(br.ReadInt32());
                    // When the flag is clear, callers get null normals on a successful decode and
                    // must handle that.
                    normals = null;
                    if (hasNormals)
                    {
                        normals = new List<float>(floatCount);
                        for (int i = 0; i < floatCount; i++)
                            normals.Add(br.ReadSingle());
                    }
                    // Any bytes after the last array are ignored.
                    return vertices.Count >= 3 && indices.Count >= 3;
                }
            }
            catch
            {
                // Resetting avoids handing back partly filled lists from a read that failed
                // midway.
                vertices = null;
                indices = null;
                normals = null;
                return false;
            }
        }

        private static bool TryDecodeLegacyRmb1(
            byte[] raw,
            out List<float> vertices,
            out List<int> indices,
            out List<float> normals)
        {
            vertices = null;
            indices = null;
            normals = null;
            try
            {
                using (var ms = new MemoryStream(raw))
                using (var br = new BinaryReader(ms, Encoding.UTF8, leaveOpen: false))
                {
                    for (int i = 0; i < MagicRmb1.Length; i++)
                    {
                        if (br.ReadByte() != MagicRmb1[i])
                            return false;
                    }
                    // The int32 after the magic is read only to advance the stream.
                    _ = br.ReadInt32();
                    // Unlike RUM1, this field counts floats, not vertices.
                    int vertexFloatCount = br.ReadInt32();
                    int indexCount = br.ReadInt32();
                    if (vertexFloatCount < 3 || indexCount < 3 || vertexFloatCount % 3 != 0)
                        return false;
                    // Normals are always present in RMB1, so positions and normals together take
                    // twice the float count.
                    long requiredBytes = (long)vertexFloatCount * sizeof(float) * 2
                        + (long)indexCount * sizeof(int);
                    if (requiredBytes > ms.Length - ms.Position)
                        return false;
                    vertices = new List<float>(vertexFloatCount);
                    for (int i = 0; i < vertexFloatCount; i++)
                        vertices.Add(br.ReadSingle());
                    indices = new List<int>(indexCount);
                    for (int i = 0; i < indexCount; i++)
                        indices.Add(br.ReadInt32());
                    normals = new List<float>(vertexFloatCount);
                    for (int i = 0; i < vertexFloatCount; i++)
                        normals.Add(br.ReadSingle());
                    return vertices.Count >= 3 && indices.Count >= 3 && normals.Count == vertices.Count;
                }
            }
            catch
            {
                vertices = null;
                indices = null;
                normals = null;
                return false;
            }
        }

        /// <summary>
        /// Per-vertex normals (unit length) from triangle geometry: for each vertex, sum the
        /// cross-products of its triangles, then normalize.
        /// </summary>
        public static List<float> ComputeSmoothNormals(
            IReadOnlyList<float> vertices,
            IReadOnlyList<int> indices)
        {
            if (vertices == null || indices == null || vertices.Count < 3 || indices.Count < 3)
                return null;
            int flat = vertices.Count;
            if (flat % 3 != 0)
                return null;
            int vertC = flat / 3;
            // acc counts the valid triangles touching each vertex; nx, ny and nz accumulate
            // unnormalized face normals in double precision.
            var acc = new double[vertC];
            var nx = new double[vertC];
            var ny = new double[vertC];
            var nz = new double[vertC];

            // Takes float offsets (vertex number times 3). The cross product of b−a and c−a has
            // length twice the triangle's area, so larger triangles weigh more, and its direction
            // follows the a, b, c winding.
            void AddNormal(int ia, int ib, int ic)
            {
                double ax = vertices[ia], ay = vertices[ia + 1], az = vertices[ia + 2];
                double bx = vertices[ib], by = vertices[ib + 1], bz = vertices[ib + 2];
                double cx = vertices[ic], cy = vertices[ic + 1], cz = vertices[ic + 2];
                double e1x = bx - ax, e1y = by - ay, e1z = bz - az;
                double e2x = cx - ax, e2y = cy - ay, e2z = cz - az;
                double fnx = e1y * e2z - e1z * e2y;
                double fny = e1z * e2x - e1x * e2z;
                double fnz = e1x * e2y - e1y * e2x;
                // Converts float offsets back to vertex numbers for the accumulator arrays.
                int pa = ia / 3, pb = ib / 3, pc = ic / 3;
                nx[pa] += fnx; ny[pa] += fny; nz[pa] += fnz;
                nx[pb] += fnx; ny[pb] += fny; nz[pb] += fnz;
                nx[pc] += fnx; ny[pc] += fny; nz[pc] += fnz;
                acc[pa] += 1; acc[pb] += 1; acc[pc] += 1;
            }

            // The i + 2 bound drops a trailing partial triangle: with 7 indices, two triangles are
            // used and the last index is ignored.
            for (int i = 0; i + 2 < indices.Count; i += 3)
            {
                int ia = indices[i], ib = indices[i + 1], ic = indices[i + 2];
                // A triangle with any out-of-range index is skipped entirely and contributes
                // nothing.
                if (ia < 0 || ib < 0 || ic < 0 || ia >= vertC || ib >= vertC || ic >= vertC)
                    continue;
                int a0 = ia * 3, b0 = ib * 3, c0 = ic * 3;
                AddNormal(a0, b0, c0);
            }

            var outN = new List<float>(flat);
            for (int v = 0; v < vertC; v++)
            {
                double len = Math.Sqrt(nx[v] * nx[v] + ny[v] * ny[v] + nz[v] * nz[v]);
                // Unreferenced vertices, and vertices whose face normals cancel or are degenerate,
                // get the fallback (0, 1, 0) so every output normal has unit length.
                if (len < 1e-20 || acc[v] <= 0)
                {
                    outN.Add(0f);
                    outN.Add(1f);
                    outN.Add(0f);
                }
                else
                {
                    // Example: face normals (0, 0, 2) and (0, 0, 4) sum to (0, 0, 6), len = 6,
                    // giving (0, 0, 1).
                    double inv = 1.0 / len;
                    outN.Add((float)(nx[v] * inv));
                    outN.Add((float)(ny[v] * inv));
                    outN.Add((float)(nz[v] * inv));
                }
            }
            // Three floats per vertex, the same count as vertices, which satisfies EncodeBase64's
            // normals.Count check.
            return outN;
        }
    }
}
