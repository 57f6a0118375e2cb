/*
 * Collects Revit geometry in two forms: shared prototypes with per-instance placements, and
 * one-off world-space meshes. RecordFamilyInstance and RecordUnique only fill three in-memory
 * collections; nothing is written until an output method runs. WriteSidecar serializes them as
 * gzip-compressed JSON, while BuildModelChunk and BuildChunksByDiscipline pass them through
 * BuildInputs into the RUM 1B encoder. BuildInputs recentres every vertex list on its bounding-box
 * midpoint and moves that offset into the transform. WriteChunkArtifacts groups the data by
 * discipline and writes a binary and a stats file per chunk, plus one index file.
 */
using System.Text;
using System.Text.Json.Serialization;
using Autodesk.Revit.DB;
using BeldeVel.Rum1b;

namespace BeldeVel;

/// <summary>
/// Accumulates instanced geometry populated by
/// <see cref="RumCategoryMeshSelector"/> and serializes it to the
/// V2 RUM SIDECAR (gzip-compressed JSON).
///
/// Byte-level format specification — see rum-instanced-geometry-v2.md.
/// Field names are kept in sync with the viewer's JS parser and the
/// server's <c>model_loader._load_legacy_rum</c> reader.
/// </summary>
sealed class RumInstancedGeometryV2
{
    /// <summary>
    /// Prototype geometry keyed by "symbolKey#meshIndex"; a key is stored once, when first seen,
    /// and later instances reuse it.
    /// </summary>
    readonly Dictionary<string, ProtoDto> _protos = new();
    /// <summary>
    /// One entry per recorded mesh placement, so several entries can share an element id when a
    /// symbol has several meshes.
    /// </summary>
    readonly List<InstanceDto> _instances = new();
    /// <summary>
    /// World-space meshes that are never shared; each entry keeps its own vertex list.
    /// </summary>
    readonly List<UniqueDto> _unique = new();

    public int PrototypeCount => _protos.Count;
    public int InstanceCount => _instances.Count;
    public int UniqueCount => _unique.Count;
    /// <summary>
    /// In the recording methods a prototype is only ever added together with an instance, so
    /// checking these two lists is enough.
    /// </summary>
    public bool HasGeometry => _instances.Count > 0 || _unique.Count > 0;

    // ─── Transform helpers ────────────────────────────────────────────

    /// <summary>
    /// Converts a Revit 4x3 local→world transform to a RUM/glTF-compatible
    /// 4x4 matrix in column-major form (12 floats). Applies the Z-up → Y-up
    /// basis change used throughout the RUM pipeline (y' = z, z' = -y).
    /// </summary>
    public static float[] RevitTransformToRumColumns(Transform t)
    {
        // Revit: Basis{X,Y,Z} are local axes in world coords, Origin is translation.
        // RUM / glTF: column-major. Column 0 = world result of local X, etc.
        // Z-up → Y-up basis transform: M = R · S where R = [x, z, -y] columns, S = I.
        var bx = t.BasisX;
        var by = t.BasisY;
        var bz = t.BasisZ;
        var o = t.Origin;
        // Each column maps a vector through (x,y,z)→(x,z,-y). Column 1 is built from BasisZ and
        // column 2 from negated BasisY, so the local axes are relabelled Y-up as well. The last
        // three floats are the origin under the same mapping, e.g. origin (1,2,3) becomes
        // translation (1,3,-2).
        return new float[]
        {
            (float)bx.X,          (float)bx.Z,          (float)(-bx.Y),
            (float)bz.X,          (float)bz.Z,          (float)(-bz.Y),
            (float)(-by.X),       (float)(-by.Z),       (float)by.Y,
            (float)o.X,           (float)o.Z,           (float)(-o.Y),
        };
    }

    // ─── Flags ────────────────────────────────────────────────────────

    /// <summary>
    /// See rum-shared-constants.md §2. Called per-element using either the
    /// Revit BuiltInCategory name or the local prototype group key.
    /// </summary>
    public static uint FlagsForCategory(string category)
    {
        // Bit 1 is set for every category, including null or empty ones.
        uint f = 1u; // always draw
        if (string.IsNullOrEmpty(category)) return f;
        string c = category.ToLowerInvariant();
        // Matching is by substring on the lower-cased name, so "Curtain Wall Panels" gives 1|2 = 3
        // and "Topography" gives 1|4 = 5; a name can collect both extra bits.
        if (c.Contains("window") || c.Contains("glaz") || c.Contains("glass")
            || c.Contains("ventana") || c.Contains("curtain") || c.Contains("vidrio"))
            f |= 2; // transparent
        if (c.Contains("topo") || c.Contains("terrain") || c.Contains("site"))
            f |= 4; // receive shadow
        return f;
    }

    // ─── Recording ────────────────────────────────────────────────────

    /// <summary>
    /// Records a family-instance pass. <paramref name="symbolLocalMeshes"/> are
    /// the symbol-local mesh lists produced by
    /// <see cref="RumCategoryMeshSelector.SelectForInstanceSymbol"/>.
    /// <paramref name="combinedRevitTransform"/> is the already-composed
    /// global = Instance.GetTransform() ∘ GeometryInstance.Transform (symbol
    /// → model). The instance is given an explicit prototype key derived
    /// from its source family+type so distinct instances of the same symbol
    /// share prototype data but may have different placements.
    /// </summary>
    public void RecordFamilyInstance(
        string symbolKey,
        IReadOnlyList<RumMesh> symbolLocalMeshes,
        Transform combinedRevitTransform,
        string elementId,
        string category,
        uint flags)
    {
        // A missing key, an empty mesh list or a missing transform records nothing and raises no
        // error.
        if (string.IsNullOrEmpty(symbolKey) || symbolLocalMeshes == null
            || symbolLocalMeshes.Count == 0 || combinedRevitTransform == null) return;

        // Converted once per call; every instance created below holds this same array.
        float[] transformCols = RevitTransformToRumColumns(combinedRevitTransform);
        string discipline = DisciplineForCategory(category);

        // localIdx counts every mesh, including skipped ones, so each mesh's "#n" suffix always
        // equals its position in the list.
        int localIdx = 0;
        foreach (var lm in symbolLocalMeshes)
        {
            if (!MeshToArrays(lm, out var verts, out var idxs, out var norms))
            {
                localIdx++;
                continue;
            }
            // Example: symbolKey "Door:A" and the third mesh give "Door:A#2"; invariant culture
            // keeps the digits plain ASCII.
            string prototypeKey = symbolKey + "#" + localIdx.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // A key already present keeps its first geometry and the new arrays are not compared,
            // so later meshes under the same key are dropped and their instances draw the stored
            // geometry.
            if (!_protos.ContainsKey(prototypeKey))
            {
                _protos[prototypeKey] = new ProtoDto
                {
                    Key = prototypeKey,
                    Vertices = verts,
                    Indices = idxs,
                    Normals = norms,
                };
            }
            // One instance per usable mesh, so a symbol with three usable meshes adds three
            // instances with the same Id and transform.
            _instances.Add(new InstanceDto
            {
                Id = elementId,
                Prototype = prototypeKey,
                Category = category,
                Transform = transformCols,
                Flags = flags,
                Discipline = discipline
            });
            localIdx++;
        }
    }

    /// <summary>
    /// Records one-off world-space geometry that will not be shared
    /// across prototypes (e.g. Floors, StructuralFramings with obscure
    /// symbols, or individual DirectShape meshes). Vertices must already
    /// be in world space.
    /// </summary>
    public void RecordUnique(
        string elementId,
        IReadOnlyList<RumMesh> worldMeshes,
        string category,
        uint flags)
    {
        // A null list is ignored, and meshes that fail MeshToArrays are skipped one by one.
        if (worldMeshes == null) return;
        string discipline = DisciplineForCategory(category);
        // Each worldMesh entry is already mesh with world-space vertices.
        foreach (var m in worldMeshes)
        {
            if (!MeshToArrays(m, out var verts, out var idxs, out var norms)) continue;
            // The lists returned by MeshToArrays are stored as they are, without copying.
            _unique.Add(new UniqueDto
            {
                Id = elementId,
                Category = category,
                Vertices = verts,
                Indices = idxs,
                Normals = norms,
                Flags = flags,
                Discipline = discipline
            });
        }
    }

    // ─── RUM 1B binary upload ────────────────────────────────────────

    /// <summary>Build one compact RUM 1B chunk from the current prototype/instance world.</summary>
    public Rum1BChunkResult BuildModelChunk(double linearUnitToMeters)
        => Rum1BEncoder.BuildChunk(BuildInputs(_instances, _unique), linearUnitToMeters, includeNormals: true);

    /// <summary>
    /// Turns recorded data into encoder inputs, instances first in the given order, then unique
    /// meshes. Each vertex list is recentred on its bounds midpoint so local coordinates stay
    /// small, and the removed centre is folded into the transform so world positions do not change.
    /// </summary>
    private List<Rum1BElementInput> BuildInputs(IEnumerable<InstanceDto> instances, IEnumerable<UniqueDto> unique)
    {
        // Cache per prototype key, so a prototype's vertices are centred once per call and the
        // same local array is handed to every instance of it.
        var centers = new Dictionary<string, (float[] Verts, float[] Center)>();
        var inputs = new List<Rum1BElementInput>();

        foreach (var inst in instances)
        {
            // Instances whose prototype key is not in _protos are dropped without notice.
            if (!_protos.TryGetValue(inst.Prototype, out var proto)) continue;
            if (!centers.TryGetValue(inst.Prototype, out var c))
            {
                c = (CenterVertices(proto.Vertices, out var ctr), ctr);
                centers[inst.Prototype] = c;
            }

            // The category string doubles as the material hint.
            inputs.Add(new Rum1BElementInput {
                ElementId = inst.Id,
                Category = inst.Category,
                MaterialHint = inst.Category,
                LocalVertices = c.Verts,
                Indices = proto.Indices,
                Normals = proto.Normals,
                Transform = AdjustTransformForCenter(inst.Transform, c.Center),
                Flags = inst.Flags
            });
        }

        foreach (var u in unique)
        {
            // Unique meshes carry no rotation, so the centre becomes a pure translation; e.g.
            // vertices spanning x 10..20 give local x -5..5 and translation x 15.
            var verts = CenterVertices(u.Vertices, out var ctr);
            inputs.Add(new Rum1BElementInput {
                ElementId = u.Id,
                Category = u.Category,
                MaterialHint = u.Category,
                LocalVertices = verts,
                Indices = u.Indices,
                Normals = u.Normals,
                Transform = TranslationTransform(ctr),
                Flags = u.Flags
            });
        }

        return inputs;
    }

    /// <summary>
    /// Group instances and unique meshes by architectural discipline.
    /// Returns a list of (disciplineKey, chunk) pairs sorted by triangle count descending.
    /// </summary>
    public List<(string ChunkKey, Rum1BChunkResult Chunk)> BuildChunksByDiscipline(double linearUnitToMeters)
    {
        // Buckets use the sanitised discipline key, which is also the chunk key and, lower-cased,
        // part of the written file names.
        var instByDisc = new Dictionary<string, List<InstanceDto>>();
        foreach (var inst in _instances)
        {
            var key = SanitizeDisciplineKey(inst.Discipline);
            if (!instByDisc.TryGetValue(key, out var bucket))
            {
                bucket = new List<InstanceDto>();
                instByDisc[key] = bucket;
            }
            bucket.Add(inst);
        }

        var uniqueByDisc = new Dictionary<string, List<UniqueDto>>();
        foreach (var item in _unique)
        {
            var key = SanitizeDisciplineKey(item.Discipline);
            if (!uniqueByDisc.TryGetValue(key, out var bucket))
            {
                bucket = new List<UniqueDto>();
                uniqueByDisc[key] = bucket;
            }
            bucket.Add(item);
        }

        // The union gives one chunk per discipline that has instances, unique meshes or both.
        // HashSet order is not defined, and the sort below sets the final order.
        var discOrder = new HashSet<string>(instByDisc.Keys);
        discOrder.UnionWith(uniqueByDisc.Keys);

        var result = new List<(string ChunkKey, Rum1BChunkResult Chunk)>();
        foreach (var disc in discOrder)
        {
            var instances = instByDisc.TryGetValue(disc, out var i) ? i : new List<InstanceDto>();
            var unique = uniqueByDisc.TryGetValue(disc, out var u) ? u : new List<UniqueDto>();
            // Each bucket goes through BuildInputs separately, so a prototype used in two
            // disciplines is centred and encoded in both chunks.
            var chunk = Rum1BEncoder.BuildChunk(BuildInputs(instances, unique), linearUnitToMeters, includeNormals: true);
            result.Add((disc, chunk));
        }

        // Largest chunks first → better partition detection on the viewer.
        result.Sort((a, b) => b.Chunk.Triangles.CompareTo(a.Chunk.Triangles));
        // With no recorded geometry the list is empty.
        return result;
    }

    /// <summary>
    /// Writes each discipline chunk to exportDir and returns the index path. For key "MEP" and
    /// prefix "p", "p_mep.rum1b" holds chunk.Bytes, "p_mep.rum1b.json" its stats, and
    /// "p_chunks.json" lists each pair with its position in the size-sorted order. Existing files
    /// are overwritten, and with no geometry only an index with zero chunks is written.
    /// </summary>
    public string WriteChunkArtifacts(string exportDir, string exportPrefix, string linearUnit, double unitToMeters, string? sourceKey = null)
    {
        // Sanitised once and written unchanged into every stats file and index entry.
        var sourceKeySafe = SanitizeSourceKey(sourceKey);
        var chunks = BuildChunksByDiscipline(unitToMeters);
        var total = chunks.Count;
        var items = new List<Dictionary<string, object?>>();

        for (var idx = 0; idx < total; idx++)
        {
            var (chunkKey, chunk) = chunks[idx];
            // Keys from SanitizeDisciplineKey hold only letters, digits, '_' and '-', so the
            // lower-cased key adds no path separators to the file name.
            var keyLower = chunkKey.ToLowerInvariant();
            var binPath = Path.Combine(exportDir, exportPrefix + "_" + keyLower + ".rum1b");
            var jsonPath = Path.Combine(exportDir, exportPrefix + "_" + keyLower + ".rum1b.json");

            File.WriteAllBytes(binPath, chunk.Bytes);
            var stats = new Dictionary<string, object?> {
                ["schema"] = "rum1b_chunk_upload_v1",
                ["chunk_key"] = chunkKey,
                ["source_key"] = sourceKeySafe,
                ["linear_unit"] = linearUnit,
                ["linear_unit_to_meters"] = unitToMeters,
                ["instances"] = chunk.Instances,
                ["prototypes"] = chunk.Prototypes,
                ["unique_meshes"] = chunk.UniqueMeshes,
                ["triangles"] = chunk.Triangles,
                ["bounds"] = new Dictionary<string, object?> {
                    ["min"] = chunk.BoundsMin,
                    ["max"] = chunk.BoundsMax
                },
                ["element_ids"] = chunk.ElementIds,
                ["prototype_summary"] = chunk.PrototypeSummary.Select(p => new Dictionary<string, object?> {
                    ["id"] = p.Prototype,
                    ["instances"] = p.Instances,
                    ["material"] = p.Material
                }).ToList()
            };
            File.WriteAllText(jsonPath, System.Text.Json.JsonSerializer.Serialize(stats));

            // Entries store bare file names, so the index resolves only against files beside it in
            // exportDir.
            items.Add(new Dictionary<string, object?> {
                ["chunk_key"] = chunkKey,
                ["source_key"] = sourceKeySafe,
                ["bin"] = Path.GetFileName(binPath),
                ["stats"] = Path.GetFileName(jsonPath),
                ["chunk_index"] = idx,
                ["chunk_total"] = total
            });
        }

        var indexPath = Path.Combine(exportDir, exportPrefix + "_chunks.json");
        var index = new Dictionary<string, object?> {
            ["schema"] = "rum1b_chunk_index_v1",
            ["source_key"] = sourceKeySafe,
            ["chunk_total"] = total,
            ["chunks"] = items
        };
        File.WriteAllText(indexPath, System.Text.Json.JsonSerializer.Serialize(index));
        return indexPath;
    }

    // Convert positions to compact local vertices around the centre of
    // their bounds. The removed centre is carried by the transform.
    static float[] CenterVertices(List<float> world, out float[] center)
    {
        // Bounds are tracked in doubles starting at ±infinity; a trailing partial triple is
        // ignored.
        double minX=double.PositiveInfinity, minY=double.PositiveInfinity, minZ=double.PositiveInfinity;
        double maxX=double.NegativeInfinity, maxY=double.NegativeInfinity, maxZ=double.NegativeInfinity;
        for (int i=0;i+2<world.Count;i+=3){
            if(world[i]<minX) minX=world[i]; if(world[i]>maxX) maxX=world[i];
            if(world[i+1]<minY) minY=world[i+1]; if(world[i+1]>maxY) maxY=world[i+1];
            if(world[i+2]<minZ) minZ=world[i+2]; if(world[i+2]>maxZ) maxZ=world[i+2];
        }
        // With no complete vertex the bounds stay infinite, so the centre falls back to (0,0,0).
        if(double.IsInfinity(minX)) minX=minY=minZ=maxX=maxY=maxZ=0;
        // Example: x from -2 to 4 gives centre x 1 and local x -3..3.
        center = new[]{(float)((minX+maxX)/2),(float)((minY+maxY)/2),(float)((minZ+maxZ)/2)};
        // Same length as the input; any floats beyond the last full triple are left at zero.
        var local = new float[world.Count];
        for(int i=0;i+2<world.Count;i+=3){
            local[i]=world[i]-center[0];
            local[i+1]=world[i+1]-center[1];
            local[i+2]=world[i+2]-center[2];
        }
        return local;
    }

    /// <summary>
    /// Identity basis with t as the translation, in the same 12-float column layout.
    /// </summary>
    static float[] TranslationTransform(float[] t) =>
        new float[] { 1,0,0, 0,1,0, 0,0,1, t[0],t[1],t[2] };

    /// <summary>
    /// Keeps the basis B and sets the translation to old translation + B·c, so B·(v − c) + new
    /// translation equals B·v + old translation. Example: identity basis, translation (10,0,0) and
    /// centre (1,2,3) give (11,2,3).
    /// </summary>
    static float[] AdjustTransformForCenter(IReadOnlyList<float> t, float[] c) => new[]{
        t[0],t[1],t[2], t[3],t[4],t[5], t[6],t[7],t[8],
        t[9]+t[0]*c[0]+t[3]*c[1]+t[6]*c[2],
        t[10]+t[1]*c[0]+t[4]*c[1]+t[7]*c[2],
        t[11]+t[2]*c[0]+t[5]*c[1]+t[8]*c[2]};


    // ─── Sidecar serialization ────────────────────────────────────────

    public void WriteSidecar(string path, string linearUnit, double linearUnitToMeters)
    {
        // Instances and Unique are the live lists, serialized as they stand at this call.
        var doc = new InstancedV2Document
        {
            LinearUnit = linearUnit,
            LinearUnitToMeters = linearUnitToMeters,
            // Keep prototype order deterministic: insertion order from dict.
            Prototypes = _protos.Values.ToList(),
            Instances = _instances,
            Unique = _unique
        };
        // Null members are left out, so a mesh without matching normals writes no "normals" field.
        var jsonOpts = new System.Text.Json.JsonSerializerOptions {
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };
        // The whole document is serialized into memory before compression starts.
        byte[] jsonBytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(doc, jsonOpts);

        // An existing file at path is replaced. The using declarations dispose gz before fs, so
        // the gzip trailer is written before the file closes.
        using var fs = File.Create(path);
        using var gz = new System.IO.Compression.GZipStream(
            fs, System.IO.Compression.CompressionLevel.Optimal);
        gz.Write(jsonBytes, 0, jsonBytes.Length);
    }

    /// <summary>
    /// Extracts vertex, index and optional normal lists from a mesh, preferring the plain arrays
    /// and falling back to decoding rumBinaryV1. A source counts only if it has at least 9 vertex
    /// floats (three points) and 3 indices, and normals are kept only when their count equals the
    /// vertex count. Returns false, with every output null, when neither source qualifies.
    /// </summary>
    static bool MeshToArrays(RumMesh m, out List<float>? v, out List<int>? i, out List<float>? n)
    {
        v = null; i = null; n = null;
        if (m == null) return false;
        if (m.vertices != null && m.vertices.Count >= 9
            && m.indices != null && m.indices.Count >= 3)
        {
            v = m.vertices;
            i = m.indices;
            n = (m.normals != null && m.normals.Count == m.vertices.Count) ? m.normals : null;
            return true;
        }
        // Also reached when plain arrays exist but are too short; the encoded form is then tried
        // instead.
        if (!string.IsNullOrEmpty(m.rumBinaryV1)
            && RumMeshBinaryV1.TryDecodeBase64(m.rumBinaryV1, out var v2, out var i2, out var n2)
            && v2 != null && v2.Count >= 9 && i2 != null && i2.Count >= 3)
        {
            v = v2;
            i = i2;
            n = (n2 != null && n2.Count == v2.Count) ? n2 : null;
            return true;
        }
        return false;
    }

    /// <summary>Maps Revit/RUM category strings to architectural discipline groupings.</summary>
    public static string DisciplineForCategory(string category)
    {
        // Null or empty categories fall into the general group.
        if (string.IsNullOrEmpty(category)) return "GEN";
        var c = category.ToLowerInvariant();

        // Structural
        if (c.Contains("struct") || c.Contains("rebar") || c.Contains("foundation")
            || c.Contains("framing") || c.Contains("estruct") || c.Contains("column") || c.Contains("colum"))
            return "STRUCT";

        // MEP
        if (c.Contains("duct") || c.Contains("pipe") || c.Contains("conduit") || c.Contains("cable")
            || c.Contains("mechanical") || c.Contains("electrical") || c.Contains("plumb")
            || c.Contains("hvac") || c.Contains("sprinkler") || c.Contains("fitting")
            || c.Contains("mecánic") || c.Contains("eléctric") || c.Contains("tuber") || c.Contains("ducto"))
            return "MEP";

        // Site / Topography
        if (c.Contains("topo") || c.Contains("terrain") || c.Contains("site") || c.Contains("planting")
            || c.Contains("parking") || c.Contains("road") || c.Contains("terreno") || c.Contains("sitio"))
            return "SITE";

        // Architecture
        if (c.Contains("wall") || c.Contains("door") || c.Contains("window") || c.Contains("floor")
            || c.Contains("roof") || c.Contains("ceiling") || c.Contains("stair") || c.Contains("railing")
            || c.Contains("furniture") || c.Contains("casework") || c.Contains("curtain")
            || c.Contains("muro") || c.Contains("puerta") || c.Contains("ventana") || c.Contains("piso")
            || c.Contains("losa") || c.Contains("techo") || c.Contains("escalera"))
            return "ARCH";

        // Anything unmatched in either word list ends in GEN.
        return "GEN";
    }

    /// <summary>
    /// Builds an upper-case key from A–Z, 0–9, '_' and '-'; every other character becomes '_' and
    /// underscores at both ends are trimmed. Example: " my model.v2 " gives "MY_MODEL_V2", while
    /// "__" trims to empty and yields "MODEL", as null or whitespace does.
    /// </summary>
    public static string SanitizeSourceKey(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "MODEL";

        var sb = new StringBuilder(raw.Length);
        foreach (var ch in raw.Trim().ToUpperInvariant())
        {
            if ((ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9') || ch == '_' || ch == '-')
                sb.Append(ch);
            else
                sb.Append('_');
        }
        var result = sb.ToString().Trim('_');
        return result.Length == 0 ? "MODEL" : result;
    }

    /// <summary>
    /// Uses the same character rules as SanitizeSourceKey but does not trim, so "__" stays "__" and
    /// only empty input gives GEN. The values from DisciplineForCategory pass through unchanged.
    /// </summary>
    static string SanitizeDisciplineKey(string? discipline)
    {
        if (string.IsNullOrEmpty(discipline))
            return "GEN";
        var sb = new StringBuilder(discipline.Length);
        foreach (var ch in discipline.ToUpperInvariant())
        {
            if ((ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9') || ch == '_' || ch == '-')
                sb.Append(ch);
            else
                sb.Append('_');
        }
        var result = sb.ToString();
        return result.Length == 0 ? "GEN" : result;
    }

    // ─── JSON serialization records ───────────────────────────────────

    sealed class InstancedV2Document
    {
        /// <summary>
        /// Root object written by WriteSidecar; each JsonPropertyName sets the exact JSON field
        /// name.
        /// </summary>
        [JsonPropertyName("schema")]
        public string Schema { get; set; } = "rum_geometry_instanced_v1";
        [JsonPropertyName("linear_unit")]
        public string LinearUnit { get; set; }
        [JsonPropertyName("linear_unit_to_meters")]
        public double LinearUnitToMeters { get; set; }
        [JsonPropertyName("prototypes")]
        public List<ProtoDto> Prototypes { get; set; }
        [JsonPropertyName("instances")]
        public List<InstanceDto> Instances { get; set; }
        [JsonPropertyName("unique")]
        public List<UniqueDto> Unique { get; set; }
    }

    /// <summary>
    /// Geometry stored once per prototype key and referenced by name from InstanceDto.Prototype.
    /// </summary>
    sealed class ProtoDto
    {
        [JsonPropertyName("key")]        public string Key { get; set; }
        [JsonPropertyName("vertices")]   public List<float> Vertices { get; set; }
        [JsonPropertyName("indices")]    public List<int> Indices { get; set; }
        [JsonPropertyName("normals")]    public List<float> Normals { get; set; }
    }

    /// <summary>
    /// One placement of a prototype; Transform is the 12-float column array from
    /// RevitTransformToRumColumns.
    /// </summary>
    sealed class InstanceDto
    {
        [JsonPropertyName("id")]        public string Id { get; set; }
        [JsonPropertyName("prototype")] public string Prototype { get; set; }
        [JsonPropertyName("category")]  public string Category { get; set; }
        [JsonPropertyName("transform")] public float[] Transform { get; set; }
        [JsonPropertyName("flags")]     public uint Flags { get; set; }
        /// <summary>
        /// Computed at record time for chunk grouping and kept out of the sidecar JSON.
        /// </summary>
        [JsonIgnore]
        public string Discipline { get; set; } = "GEN";
    }

    /// <summary>
    /// World-space mesh with no prototype; Discipline follows the same rule as for instances.
    /// </summary>
    sealed class UniqueDto
    {
        [JsonPropertyName("id")]          public string Id { get; set; }
        [JsonPropertyName("category")]    public string Category { get; set; }
        [JsonPropertyName("vertices")]    public List<float> Vertices { get; set; }
        [JsonPropertyName("indices")]     public List<int> Indices { get; set; }
        [JsonPropertyName("normals")]     public List<float> Normals { get; set; }
        [JsonPropertyName("flags")]       public uint Flags { get; set; }
        [JsonIgnore]
        public string Discipline { get; set; } = "GEN";
    }
}
