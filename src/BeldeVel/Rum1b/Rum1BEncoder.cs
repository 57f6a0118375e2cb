/*
 * Serializes mesh elements into one binary chunk: an 88-byte header, then a payload of seven
 * 4-byte-aligned sections. BuildChunk groups elements by GeometryPrototypeRegistry.CanonicalKey.
 * It encodes each shared shape once through EncodePrototypeV2 and points per-element instance
 * records at it, while each one-off shape is encoded inline. All strings go through one interning
 * table, which is encoded only after every record is written. The payload may be gzipped after the
 * section offsets are fixed. The key builder and the encoder both use JsRound, so they round
 * halves the same way.
 */
using System.IO.Compression;

namespace BeldeVel.Rum1b;

public static class Rum1BEncoder
{
    /// <summary>
    /// Format version written into each mesh blob right after its four-byte magic.
    /// </summary>
    private const uint Rum1Version2 = 2;
    /// <summary>
    /// Bits of the mesh blob flags word. FlagPosQuant16 follows quantize16, and FlagNormOct16 is
    /// set only when normals exist and packing is requested.
    /// </summary>
    private const uint FlagHasNormals = 1 << 0;
    private const uint FlagPosQuant16 = 1 << 1;
    private const uint FlagNormOct16 = 1 << 2;
    /// <summary>
    /// Header size: magic 4, version 4, flags 4, header size 4, bounds 24, scale 4, four counts 16
    /// and seven section offsets 28, which total 88.
    /// </summary>
    private const int Rch1HeaderBytes = 88;

    /// <summary>
    /// Writes one mesh blob: a 44-byte preamble (magic, version, vertex and index counts, flags,
    /// local bounds as floats), then positions, 32-bit indices and optional normals. The vertex
    /// count is the float count divided by 3, truncated. Quantized positions take 6 bytes per
    /// vertex instead of 12, and packed normals take 4 instead of 12.
    /// </summary>
    public static byte[] EncodePrototypeV2(
        IReadOnlyList<float> localVertices,
        IReadOnlyList<int> indices,
        IReadOnlyList<float>? normals = null,
        bool quantize16 = true,
        bool octNormals = true)
    {
        var vertexCount = localVertices.Count / 3;
        var indexCount = indices.Count;
        // Null and empty normals both count as absent, and absent normals also switch packing off.
        var hasNormals = normals is { Count: > 0 };
        var useOct = octNormals && hasNormals;

        var mn = new double[] { double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity };
        var mx = new double[] { double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity };
        for (var i = 0; i + 2 < localVertices.Count; i += 3)
        {
            for (var k = 0; k < 3; k++)
            {
                var v = localVertices[i + k];
                if (v < mn[k]) mn[k] = v;
                if (v > mx[k]) mx[k] = v;
            }
        }
        // With no vertices mn stays infinite, so the box is reset to zero, keeping the header
        // finite and every span 0.
        if (double.IsInfinity(mn[0])) { mn = new[] { 0.0, 0.0, 0.0 }; mx = new[] { 0.0, 0.0, 0.0 }; }
        var span = new double[] { mx[0] - mn[0], mx[1] - mn[1], mx[2] - mn[2] };

        uint flags = 0;
        if (hasNormals) flags |= FlagHasNormals;
        if (quantize16) flags |= FlagPosQuant16;
        if (useOct) flags |= FlagNormOct16;

        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        bw.Write((byte)'R');
        bw.Write((byte)'U');
        bw.Write((byte)'M');
        bw.Write((byte)'1');
        bw.Write(Rum1Version2);
        bw.Write((uint)vertexCount);
        bw.Write((uint)indexCount);
        bw.Write(flags);
        for (var k = 0; k < 3; k++) bw.Write((float)mn[k]);
        for (var k = 0; k < 3; k++) bw.Write((float)mx[k]);

        // Each axis maps onto 0..65535 across the local box. With min 0 and max 2, a coordinate of
        // 0.5 gives q = 0.25, and 0.25 * 65535 = 16383.75 rounds to 16384. A flat axis (span 0)
        // writes 0 for every vertex, and the clamp keeps results inside the ushort range.
        if (quantize16)
        {
            for (var vi = 0; vi < vertexCount; vi++)
            {
                for (var d = 0; d < 3; d++)
                {
                    var q = span[d] > 0 ? (localVertices[vi * 3 + d] - mn[d]) / span[d] : 0;
                    var qi = (int)Math.Clamp(JsRound(q * 65535), 0, 65535);
                    bw.Write((ushort)qi);
                }
            }
        }
        else
        {
            for (var i = 0; i < vertexCount * 3; i++) bw.Write(localVertices[i]);
        }

        for (var i = 0; i < indexCount; i++) bw.Write((uint)indices[i]);

        if (hasNormals)
        {
            if (useOct)
            {
                // Both octahedral coordinates in -1..1 map to 0..65535. For +Z, (0, 0) becomes 0.5
                // * 65535 = 32767.5, which rounds to 32768.
                for (var vi = 0; vi < vertexCount; vi++)
                {
                    var o = vi * 3;
                    var (ox, oy) = OctEncode(normals![o], normals[o + 1], normals[o + 2]);
                    var uo = (int)Math.Clamp(JsRound((ox * 0.5 + 0.5) * 65535), 0, 65535);
                    var vo = (int)Math.Clamp(JsRound((oy * 0.5 + 0.5) * 65535), 0, 65535);
                    bw.Write((ushort)uo);
                    bw.Write((ushort)vo);
                }
            }
            else
            {
                for (var i = 0; i < vertexCount * 3; i++) bw.Write(normals![i]);
            }
        }

        // Flush moves the BinaryWriter's buffered bytes into the stream before ToArray copies it.
        bw.Flush();
        return ms.ToArray();
    }

    /// <summary>
    /// Rounds halves toward positive infinity: 2.5 gives 3 and -2.5 gives -2. Math.Round's default
    /// to-even rule would give 2 for 2.5.
    /// </summary>
    internal static int JsRound(double x) => (int)Math.Floor(x + 0.5);

    /// <summary>
    /// Adds 3 and clears the two low bits, so 45 becomes 48 and 44 stays 44.
    /// </summary>
    private static int Align4(int n) => (n + 3) & -4;

    /// <summary>
    /// Divides by |x|+|y|+|z| to land on the octahedron, then folds the z &lt; 0 half over the
    /// diagonals so both results stay in -1..1. For example, (0, 0, -1) folds to (1, 1), because a
    /// zero component counts as positive. A zero vector keeps d = 1 and yields (0, 0), the same as
    /// +Z.
    /// </summary>
    private static (double x, double y) OctEncode(double nx, double ny, double nz)
    {
        var d = Math.Abs(nx) + Math.Abs(ny) + Math.Abs(nz);
        if (d == 0) d = 1;
        double ox = nx / d;
        double oy = ny / d;
        if (nz / d < 0)
        {
            var tx = (1.0 - Math.Abs(oy)) * (ox >= 0 ? 1 : -1);
            var ty = (1.0 - Math.Abs(ox)) * (oy >= 0 ? 1 : -1);
            ox = tx;
            oy = ty;
        }
        return (ox, oy);
    }

    /// <summary>
    /// Groups elements by canonical mesh key. Shapes shared by two or more elements become
    /// prototypes with instances, and shapes used once are stored inline. The result is header +
    /// payload, with the payload optionally gzipped. The elements' normals are encoded only with
    /// includeNormals.
    /// </summary>
    public static Rum1BChunkResult BuildChunk(
        IReadOnlyList<Rum1BElementInput> elements,
        double linearUnitToMeters = 1.0,
        bool gzip = false,
        bool includeNormals = true)
    {
        // groupOrder keeps keys in first-seen order, so prototype ids and record order follow
        // input order instead of dictionary enumeration order.
        var groups = new Dictionary<string, List<Rum1BElementInput>>();
        var groupOrder = new List<string>();
        foreach (var el in elements)
        {
            var key = GeometryPrototypeRegistry.CanonicalKey(el.LocalVertices, el.Indices);
            if (!groups.TryGetValue(key, out var list))
            {
                list = new List<Rum1BElementInput>();
                groups[key] = list;
                groupOrder.Add(key);
            }
            list.Add(el);
        }

        var reusable = new List<(int Id, List<Rum1BElementInput> Members)>();
        var singletons = new List<Rum1BElementInput>();
        foreach (var key in groupOrder)
        {
            var members = groups[key];
            // Ids are 0-based positions in reusable, so they are dense and match the order of the
            // prototype records.
            if (members.Count >= 2) reusable.Add((reusable.Count, members));
            else singletons.Add(members[0]);
        }

        var strings = new StringTableBuilder();

        using var protoMeta = new MemoryStream();
        using var protoMetaBw = new BinaryWriter(protoMeta);
        using var protoBlob = new MemoryStream();
        var protoByteOffset = 0;
        foreach (var (id, members) in reusable)
        {
            // Only the first member's geometry, normals and material hint are stored. The other
            // members appear only through their instance records.
            var el = members[0];
            var raw = EncodePrototypeV2(el.LocalVertices, el.Indices, includeNormals ? el.Normals : null);
            // Six uints per prototype (24 bytes): id, offset into the prototype blob section,
            // unpadded blob length, member count, material string index and a zero word.
            protoMetaBw.Write((uint)id);
            protoMetaBw.Write((uint)protoByteOffset);
            protoMetaBw.Write((uint)raw.Length);
            protoMetaBw.Write((uint)members.Count);
            protoMetaBw.Write((uint)strings.Intern(el.MaterialHint));
            protoMetaBw.Write(0u);
            WritePadded(protoBlob, raw);
            // Offsets advance by the padded length, so each blob starts on the 4-byte boundary
            // that WritePadded leaves.
            protoByteOffset += Align4(raw.Length);
        }
        protoMetaBw.Flush();

        using var instMeta = new MemoryStream();
        using var instMetaBw = new BinaryWriter(instMeta);
        var instanceCount = 0;
        // Instances are grouped by prototype in member order. Each holds the prototype id, element
        // id and category string indices, the flags and 12 transform values.
        foreach (var (id, members) in reusable)
        {
            foreach (var el in members)
            {
                instMetaBw.Write((uint)id);
                instMetaBw.Write((uint)strings.Intern(el.ElementId));
                instMetaBw.Write((uint)strings.Intern(el.Category));
                instMetaBw.Write(el.Flags);
                for (var k = 0; k < 12; k++) instMetaBw.Write(el.Transform[k]);
                instanceCount++;
            }
        }
        instMetaBw.Flush();

        using var inlineMeta = new MemoryStream();
        using var inlineMetaBw = new BinaryWriter(inlineMeta);
        using var inlineBlob = new MemoryStream();
        var inlineByteOffset = 0;
        // An inline record holds the element id string index, its offset and unpadded length in
        // the inline blob, the flags and 12 transform values, but no category or material index.
        foreach (var el in singletons)
        {
            var raw = EncodePrototypeV2(el.LocalVertices, el.Indices, includeNormals ? el.Normals : null);
            inlineMetaBw.Write((uint)strings.Intern(el.ElementId));
            inlineMetaBw.Write((uint)inlineByteOffset);
            inlineMetaBw.Write((uint)raw.Length);
            inlineMetaBw.Write(el.Flags);
            for (var k = 0; k < 12; k++) inlineMetaBw.Write(el.Transform[k]);
            WritePadded(inlineBlob, raw);
            inlineByteOffset += Align4(raw.Length);
        }
        inlineMetaBw.Flush();

        // Encoded only after the three metadata passes, because every Intern call must happen
        // before the table is fixed.
        var stringTable = strings.Encode();
        var sections = new byte[][]
        {
            protoMeta.ToArray(),
            protoBlob.ToArray(),
            instMeta.ToArray(),
            inlineMeta.ToArray(),
            inlineBlob.ToArray(),
            stringTable,
            Array.Empty<byte>(),
        };

        // Offsets are relative to the payload start, right after the header, and are measured on
        // the uncompressed bytes. The seventh section is empty, so its offset marks the padded end
        // of the string table.
        var sectionOffsets = new uint[7];
        using var payload = new MemoryStream();
        {
            var offset = 0;
            for (var i = 0; i < 7; i++)
            {
                sectionOffsets[i] = (uint)offset;
                WritePadded(payload, sections[i]);
                offset += Align4(sections[i].Length);
            }
        }
        var payloadBytes = payload.ToArray();

        uint flags = 0;
        // Only the payload is compressed. Header flag bit 0 tells a reader to gunzip it before
        // applying the section offsets.
        if (gzip)
        {
            payloadBytes = GzipCompress(payloadBytes);
            flags |= 1;
        }

        // Bounds come from transformed vertices of every element, so they cover all instances and
        // not just the stored prototypes.
        var (min, max) = WorldBounds(elements);
        using var header = new MemoryStream(Rch1HeaderBytes);
        using var hbw = new BinaryWriter(header);
        hbw.Write((byte)'R');
        hbw.Write((byte)'C');
        hbw.Write((byte)'H');
        hbw.Write((byte)'1');
        hbw.Write(1u);
        hbw.Write(flags);
        // Stores the header size, so the payload starts at byte 88.
        hbw.Write((uint)Rch1HeaderBytes);
        for (var k = 0; k < 3; k++) hbw.Write((float)min[k]);
        for (var k = 0; k < 3; k++) hbw.Write((float)max[k]);
        hbw.Write((float)linearUnitToMeters);
        hbw.Write((uint)reusable.Count);
        hbw.Write((uint)instanceCount);
        hbw.Write((uint)singletons.Count);
        // This count includes the reserved empty string at index 0.
        hbw.Write((uint)strings.Count);
        for (var i = 0; i < 7; i++) hbw.Write(sectionOffsets[i]);
        hbw.Flush();

        var chunk = Concat(header.ToArray(), payloadBytes);

        // Each prototype adds its first member's indices / 3 times its member count. Ids follow
        // the instance-record order and then the inline order.
        var triCounter = 0;
        var ids = new List<string>();
        var summary = new List<(int PrototypeId, int InstanceCount, string MaterialHint)>();
        foreach (var (id, members) in reusable)
        {
            var localTriangles = members[0].Indices.Count / 3;
            triCounter += localTriangles * members.Count;
            summary.Add((id, members.Count, members[0].MaterialHint));
            foreach (var m in members) ids.Add(m.ElementId);
        }
        foreach (var el in singletons)
        {
            triCounter += el.Indices.Count / 3;
            ids.Add(el.ElementId);
        }

        return new Rum1BChunkResult
        {
            Bytes = chunk,
            Prototypes = reusable.Count,
            Instances = instanceCount,
            UniqueMeshes = singletons.Count,
            Triangles = triCounter,
            BoundsMin = new[] { (float)min[0], (float)min[1], (float)min[2] },
            BoundsMax = new[] { (float)max[0], (float)max[1], (float)max[2] },
            ElementIds = ids,
            PrototypeSummary = summary,
        };
    }

    /// <summary>
    /// Gives distinct strings dense indices in first-intern order. Index 0 is preset to the empty
    /// string and null is interned as empty, so both map to 0. A repeated string returns its
    /// existing index.
    /// </summary>
    private sealed class StringTableBuilder
    {
        private readonly Dictionary<string, int> _map = new() { [""] = 0 };
        private readonly List<string> _list = new() { "" };

        public int Count => _list.Count;

        public int Intern(string? str)
        {
            str ??= "";
            if (_map.TryGetValue(str, out var id)) return id;
            id = _list.Count;
            _list.Add(str);
            _map[str] = id;
            return id;
        }

        /// <summary>
        /// Layout is a uint count, then for each string a ushort byte length followed by its UTF-8
        /// bytes, with no terminator.
        /// </summary>
        public byte[] Encode()
        {
            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms);
            bw.Write((uint)_list.Count);
            foreach (var s in _list)
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(s);
                bw.Write((ushort)bytes.Length);
                bw.Write(bytes);
            }
            bw.Flush();
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Pads with zero bytes up to the next multiple of 4, so 45 bytes get 3 zeros.
    /// </summary>
    private static void WritePadded(MemoryStream ms, byte[] data)
    {
        ms.Write(data, 0, data.Length);
        var pad = Align4(data.Length) - data.Length;
        for (var i = 0; i < pad; i++) ms.WriteByte(0);
    }

    private static byte[] Concat(byte[] a, byte[] b)
    {
        var buf = new byte[a.Length + b.Length];
        Buffer.BlockCopy(a, 0, buf, 0, a.Length);
        Buffer.BlockCopy(b, 0, buf, a.Length, b.Length);
        return buf;
    }

    private static byte[] GzipCompress(byte[] data)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps ms readable after the GZipStream is disposed. Disposal writes the final
        // block, so ToArray must run after the using block.
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
        {
            gz.Write(data, 0, data.Length);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// The transform is read as three axis columns t[0..2], t[3..5] and t[6..8], with translation
    /// t[9..11]. Identity axes with translation (10, 0, 0) move (1, 2, 3) to (11, 2, 3). No
    /// elements or no vertices give a zero box.
    /// </summary>
    internal static (double[] Min, double[] Max) WorldBounds(IReadOnlyList<Rum1BElementInput> elements)
    {
        var mn = new double[] { double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity };
        var mx = new double[] { double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity };
        foreach (var el in elements)
        {
            var t = el.Transform;
            for (var i = 0; i + 2 < el.LocalVertices.Count; i += 3)
            {
                var lx = el.LocalVertices[i];
                var ly = el.LocalVertices[i + 1];
                var lz = el.LocalVertices[i + 2];
                var x = t[0] * lx + t[3] * ly + t[6] * lz + t[9];
                var y = t[1] * lx + t[4] * ly + t[7] * lz + t[10];
                var z = t[2] * lx + t[5] * ly + t[8] * lz + t[11];
                if (x < mn[0]) mn[0] = x;
                if (x > mx[0]) mx[0] = x;
                if (y < mn[1]) mn[1] = y;
                if (y > mx[1]) mx[1] = y;
                if (z < mn[2]) mn[2] = z;
                if (z > mx[2]) mx[2] = z;
            }
        }
        if (double.IsInfinity(mn[0]))
        {
            mn = new[] { 0.0, 0.0, 0.0 };
            mx = new[] { 0.0, 0.0, 0.0 };
        }
        return (mn, mx);
    }
}

public static class GeometryPrototypeRegistry
{
    /// <summary>
    /// Grid step for keys: coordinates that round to the same multiple of 0.0001 compare equal.
    /// </summary>
    private const double DedupGrid = 0.0001;

    /// <summary>
    /// Builds a string key that is equal for meshes with the same vertex count, index count,
    /// bounding-box center and center-relative positions on the dedup grid, and triangle set.
    /// Triangles are compared after rotation and sorting, so their order and starting vertex don't
    /// matter, but vertex order does.
    /// </summary>
    public static string CanonicalKey(IReadOnlyList<float> localVertices, IReadOnlyList<int> indices)
    {
        var vertexCount = localVertices.Count / 3;
        var mn = new double[] { double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity };
        var mx = new double[] { double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity };
        for (var i = 0; i + 2 < localVertices.Count; i += 3)
        {
            for (var k = 0; k < 3; k++)
            {
                var v = localVertices[i + k];
                if (v < mn[k]) mn[k] = v;
                if (v > mx[k]) mx[k] = v;
            }
        }
        if (double.IsInfinity(mn[0])) { mn = new[] { 0.0, 0.0, 0.0 }; mx = new[] { 0.0, 0.0, 0.0 }; }
        // Positions are taken relative to the bounding-box center, and the center is keyed too, so
        // a copy offset in local space gets its own key. Rotated copies do not share one either.
        var c = new[] { (mn[0] + mx[0]) / 2, (mn[1] + mx[1]) / 2, (mn[2] + mx[2]) / 2 };
        // An offset of 0.00004 from the center becomes 0.4 grid steps, which rounds to 0, so such
        // tiny differences vanish.
        var rounded = new int[vertexCount * 3];
        for (var i = 0; i < vertexCount * 3; i++)
            rounded[i] = Rum1BEncoder.JsRound((localVertices[i] - c[i % 3]) / DedupGrid);

        // Each triangle is rotated so its smallest index leads while its cyclic order, and so its
        // winding, is kept: (5, 2, 7) becomes (2, 7, 5). The sort then removes triangle order.
        var tris = new List<int[]>();
        for (var i = 0; i + 2 < indices.Count; i += 3)
        {
            var a = indices[i];
            var b = indices[i + 1];
            var cc = indices[i + 2];
            var min = Math.Min(a, Math.Min(b, cc));
            tris.Add(min == a ? new[] { a, b, cc } : min == b ? new[] { b, cc, a } : new[] { cc, a, b });
        }
        tris.Sort((x, y) =>
        {
            var d = x[0] - y[0];
            if (d != 0) return d;
            d = x[1] - y[1];
            if (d != 0) return d;
            return x[2] - y[2];
        });

        var sb = new System.Text.StringBuilder();
        // The "c", "v" and "t" markers separate the center, the offsets and the triangles, so the
        // variable-length lists can't run together.
        sb.Append(vertexCount).Append(',').Append(indices.Count).Append(",c");
        foreach (var x in c) sb.Append(',').Append(Rum1BEncoder.JsRound(x / DedupGrid));
        sb.Append(",v");
        foreach (var r in rounded) sb.Append(',').Append(r);
        sb.Append(",t");
        foreach (var t in tris) sb.Append(',').Append(t[0]).Append(',').Append(t[1]).Append(',').Append(t[2]);
        return sb.ToString();
    }
}
