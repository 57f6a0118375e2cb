/*
 * Turns Revit element geometry into flat triangle meshes whose coordinates are written as (X, Z,
 * -Y), with caps chosen from the element's class. ResolveGeometry tries a series of Options until
 * one yields geometry that enumerates. CreateMeshBudget then picks a per-solid face cap, a
 * per-element triangle cap and, for topography, a triangulation level of detail. The walkers
 * descend through solids, meshes and instances, passing a running triangle count through every
 * call so the per-element cap holds across the whole tree. When ExtractWorldMeshes produces
 * nothing, a bounding-box cube takes the place of the geometry, and ConsolidateWorldMeshes can
 * merge a list of meshes into one indexed mesh.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using BeldeVel;

namespace JallaTo.Services;

/// <summary>
/// Tessellates element geometry into meshes, with a triangle budget by element class.
/// </summary>
internal static class GarbevelGeometryExtractor
{
    /// <summary>
    /// Caps for elements that match none of the classes tested in CreateMeshBudget: at most 5200
    /// triangulated faces per solid and 280000 triangles across the whole element.
    /// </summary>
    private const int FineMaxFacesPerSolid = 5200;
    private const int FineMaxTrianglesPerElement = 280000;

    /// <summary>
    /// Host and structural-profile elements share the highest caps; hardscape reuses only the host
    /// triangle limit and has no face cap.
    /// </summary>
    private const int HostFineMaxFacesPerSolid = 150000;
    private const int HostFineMaxTrianglesPerElement = 600000;

    private const int StructuralFineMaxFacesPerSolid = 150000;
    private const int StructuralFineMaxTrianglesPerElement = 600000;

    private const int MepFineMaxFacesPerSolid = 85000;
    private const int MepFineMaxTrianglesPerElement = 450000;

    private const int FamilyFineMaxFacesPerSolid = 20000;
    private const int FamilyFineMaxTrianglesPerElement = 400000;
    /// <summary>
    /// Topography has only a triangle cap; its face cap is passed as 0, which AppendSolid treats as
    /// unlimited.
    /// </summary>
    private const int TopographyFineMaxTrianglesPerElement = 320000;

    /// <summary>
    /// Level of detail passed to Face.Triangulate for topography; GetTopographySolidFaceLod only
    /// ever lowers it.
    /// </summary>
    private const double CoarseTriangulationLod = 0.32;

    /// <summary>
    /// Every branch asks for Fine detail; only site elements (topography and both hardscape tests)
    /// also include non-visible objects.
    /// </summary>
    public static Options ResolveOptions(Element element)
    {
        if (GarbevelElementFilter.IsTopographyElement(element) ||
            GarbevelElementFilter.IsHardscapeElement(element) ||
            GarbevelElementFilter.IsSiteHardscapeFloor(element))
        {
            return CreateOptions(ViewDetailLevel.Fine, includeNonVisible: true);
        }

        if (GarbevelElementFilter.IsLightingFixtureElement(element))
            return CreateOptions(ViewDetailLevel.Fine, includeNonVisible: false);

        return CreateOptions(ViewDetailLevel.Fine, includeNonVisible: false);
    }

    /// <summary>
    /// Classes are tested in order and the first match wins, so an element that is both a host and
    /// an MEP curve gets host caps. The geometry argument is read only for topography; a null value
    /// there estimates 0 faces and keeps the base LOD of 0.32.
    /// </summary>
    public static GarbevelMeshBudget CreateMeshBudget(Element element, GeometryElement geometry = null)
    {
        if (GarbevelElementFilter.IsTopographyElement(element))
        {
            // Example: a topography solid with 50000 faces gives LOD 0.14, a coarser triangulation
            // than the base 0.32.
            var estimate = EstimateSolidFaceCount(geometry);
            return new GarbevelMeshBudget(
                0,
                TopographyFineMaxTrianglesPerElement,
                GetTopographySolidFaceLod(estimate));
        }

        // Hardscape has no face cap and the host triangle limit.
        if (GarbevelElementFilter.IsHardscapeElement(element) || GarbevelElementFilter.IsSiteHardscapeFloor(element))
        {
            return new GarbevelMeshBudget(0, HostFineMaxTrianglesPerElement);
        }

        // Elements matching no branch below keep these caps.
        var maxFaces = FineMaxFacesPerSolid;
        var maxTris = FineMaxTrianglesPerElement;

        if (GarbevelElementFilter.IsHostElement(element))
        {
            maxFaces = HostFineMaxFacesPerSolid;
            maxTris = HostFineMaxTrianglesPerElement;
        }
        else if (GarbevelElementFilter.IsStructuralProfileElement(element))
        {
            maxFaces = StructuralFineMaxFacesPerSolid;
            maxTris = StructuralFineMaxTrianglesPerElement;
        }
        else if (GarbevelElementFilter.IsMepFittingElement(element) ||
                 GarbevelElementFilter.IsMepCurveElement(element))
        {
            maxFaces = MepFineMaxFacesPerSolid;
            maxTris = MepFineMaxTrianglesPerElement;
        }
        else if (GarbevelElementFilter.IsDoorFurnitureDetailElement(element) ||
                 GarbevelElementFilter.IsLightingFixtureElement(element) ||
                 GarbevelElementFilter.IsPlumbingFixtureElement(element) ||
                 GarbevelElementFilter.IsPlumbingEquipmentElement(element))
        {
            maxFaces = FamilyFineMaxFacesPerSolid;
            maxTris = FamilyFineMaxTrianglesPerElement;
        }

        return new GarbevelMeshBudget(maxFaces, maxTris);
    }

    /// <summary>
    /// ComputeReferences is off; nothing in this file reads geometry references.
    /// </summary>
    public static Options CreateOptions(
        ViewDetailLevel detailLevel = ViewDetailLevel.Medium,
        bool includeNonVisible = false)
    {
        return new Options
        {
            DetailLevel = detailLevel,
            IncludeNonVisibleObjects = includeNonVisible,
            ComputeReferences = false
        };
    }

    /// <summary>
    /// Tries progressively broader geometry options until one of them yields geometry.
    /// </summary>
    public static GeometryElement ResolveGeometry(Element element, Options baseOptions)
    {
        // Attempts run from the narrowest to the broadest options, and the first one that yields
        // at least one object is returned.
        if (element == null)
            return null;

        var isTopography = GarbevelElementFilter.IsTopographyElement(element);
        var isHardscape = GarbevelElementFilter.IsHardscapeElement(element) ||
                          GarbevelElementFilter.IsSiteHardscapeFloor(element);

        // Site elements try Fine detail with non-visible objects before the caller's options, the
        // same options ResolveOptions gives them.
        if (isTopography || isHardscape)
        {
            var filledTopography = TryGetGeometry(
                element,
                CreateOptions(ViewDetailLevel.Fine, includeNonVisible: true));
            if (filledTopography != null)
                return filledTopography;
        }

        // A null baseOptions makes TryGetGeometry return null, so the search simply moves on to
        // the next attempt.
        var geometry = TryGetGeometry(element, baseOptions);
        if (geometry != null)
            return geometry;

        // Hosts, family instances and site elements retry at Fine detail; only site elements
        // include non-visible objects in this retry.
        if (GarbevelElementFilter.IsHostElement(element) || element is FamilyInstance || isTopography || isHardscape)
        {
            geometry = TryGetGeometry(
                element,
                CreateOptions(ViewDetailLevel.Fine, includeNonVisible: isTopography || isHardscape));
            if (geometry != null)
                return geometry;
        }

        // Keeps the caller's detail level but adds non-visible objects; with no base options the
        // detail level falls back to Medium.
        var nonVisibleOptions = new Options
        {
            DetailLevel = baseOptions?.DetailLevel ?? ViewDetailLevel.Medium,
            IncludeNonVisibleObjects = true,
            ComputeReferences = false
        };
        geometry = TryGetGeometry(element, nonVisibleOptions);
        if (geometry != null)
            return geometry;

        // Last attempt for the same classes, at Fine detail with non-visible objects. Every other
        // element returns the null left by the previous attempt.
        if (GarbevelElementFilter.IsHostElement(element) ||
            element is FamilyInstance ||
            isTopography ||
            isHardscape)
        {
            nonVisibleOptions.DetailLevel = ViewDetailLevel.Fine;
            geometry = TryGetGeometry(element, nonVisibleOptions);
        }

        return geometry;
    }

    /// <summary>Tessellates one SymbolGeometry head in symbol-local coordinates (no parent transform).</summary>
    public static List<RumMesh> ExtractSymbolLocalMeshes(FamilySymbol symbol, Options options)
    {
        var meshes = new List<RumMesh>();
        if (symbol == null)
            return meshes;

        var geometry = ResolveGeometry(symbol, options);
        if (geometry == null)
            return meshes;

        var budget = CreateMeshBudget(symbol, geometry);
        // The identity start transform keeps output in the symbol's own space; nested symbol
        // geometry still gets its instance transforms.
        WalkGeometry(geometry, Transform.Identity, meshes, 0, budget);
        return meshes;
    }

    public static List<RumMesh> ExtractWorldMeshes(Element element, Options options)
    {
        var meshes = new List<RumMesh>();
        // A null element resolves to null geometry, and the placeholder for a null element is an
        // empty list.
        var geometry = ResolveGeometry(element, options);
        if (geometry == null)
            return BuildBoundingBoxPlaceholder(element);

        var budget = CreateMeshBudget(element, geometry);

        if (GarbevelElementFilter.IsTopographyElement(element) ||
            GarbevelElementFilter.IsHardscapeElement(element) ||
            GarbevelElementFilter.IsSiteHardscapeFloor(element))
        {
            // Site elements emit direct meshes first; solids are walked only when fewer than 48
            // triangles came out, continuing from that count so the shared limit still holds, and
            // without the loose meshes already emitted.
            var emittedTriangles = WalkDirectMeshesOnly(geometry, Transform.Identity, meshes, 0, budget.MaxTrianglesPerElement);
            // Example: direct meshes yield 30 triangles, so solids are walked starting from 30
            // and, for topography, may add at most 319970 more.
            if (emittedTriangles < 48)
            {
                WalkGeometry(geometry, Transform.Identity, meshes, emittedTriangles, budget, includeLooseMeshes: false);
            }
        }
        else
        {
            WalkGeometry(geometry, Transform.Identity, meshes, 0, budget);
        }

        // Geometry that enumerates but holds no solids, meshes or instances with triangles also
        // falls back to the bounding-box cube.
        if (meshes.Count == 0)
            return BuildBoundingBoxPlaceholder(element);

        return meshes;
    }

    /// <summary>
    /// Appends all vertex arrays into one list and shifts each mesh's indices by the number of
    /// vertices already collected, producing one mesh.
    /// </summary>
    public static List<RumMesh> ConsolidateWorldMeshes(IReadOnlyList<RumMesh> meshes)
    {
        if (meshes == null || meshes.Count == 0)
            return new List<RumMesh>();

        // A single non-null mesh is returned as the same object inside a new list rather than
        // being copied.
        if (meshes.Count == 1 && meshes[0] != null)
            return new List<RumMesh> { meshes[0] };

        var vertices = new List<float>();
        var indices = new List<int>();

        foreach (var mesh in meshes)
        {
            if (mesh?.vertices == null || mesh.indices == null)
                continue;
            // Meshes with fewer than three vertices (9 floats) or fewer than three indices are
            // dropped.
            if (mesh.vertices.Count < 9 || mesh.indices.Count < 3)
                continue;

            // Example: after a first mesh of 9 floats the offset is 3, so a second mesh's indices
            // 0, 1, 2 become 3, 4, 5.
            var vertexOffset = vertices.Count / 3;
            vertices.AddRange(mesh.vertices);
            foreach (var index in mesh.indices)
                indices.Add(index + vertexOffset);
        }

        // An empty list is returned when every input was skipped.
        if (vertices.Count < 9 || indices.Count < 3)
            return new List<RumMesh>();

        return new List<RumMesh>
        {
            new RumMesh { vertices = vertices, indices = indices }
        };
    }

    public static List<RumMesh> BuildBoundingBoxPlaceholder(Element element)
    {
        var meshes = new List<RumMesh>();
        if (element == null)
            return meshes;

        try
        {
            // A null view asks for the element's model bounding box instead of a view-specific
            // one.
            var bb = element.get_BoundingBox(null);
            if (bb == null)
                return meshes;

            var min = bb.Min;
            var max = bb.Max;
            if (min == null || max == null)
                return meshes;

            // Corners 0 to 3 lie on the min.Z plane and 4 to 7 on the max.Z plane, each ring
            // running (min, min), (max, min), (max, max), (min, max) in X and Y.
            var corners = new[]
            {
                new XYZ(min.X, min.Y, min.Z),
                new XYZ(max.X, min.Y, min.Z),
                new XYZ(max.X, max.Y, min.Z),
                new XYZ(min.X, max.Y, min.Z),
                new XYZ(min.X, min.Y, max.Z),
                new XYZ(max.X, min.Y, max.Z),
                new XYZ(max.X, max.Y, max.Z),
                new XYZ(min.X, max.Y, max.Z)
            };

            // Each face lists four corner indices; vertices are duplicated per face, giving 24
            // vertices, 12 triangles and 36 indices.
            var faceQuads = new[]
            {
                new[] { 0, 1, 2, 3 },
                new[] { 4, 7, 6, 5 },
                new[] { 0, 4, 5, 1 },
                new[] { 1, 5, 6, 2 },
                new[] { 2, 6, 7, 3 },
                new[] { 3, 7, 4, 0 }
            };

            var vertices = new List<float>();
            var indices = new List<int>();
            var offset = 0;
            foreach (var quad in faceQuads)
            {
                foreach (var index in quad)
                {
                    var p = corners[index];
                    // Uses the same (X, Z, -Y) axis order as AppendMesh, so the placeholder lines
                    // up with real meshes.
                    vertices.Add((float)p.X);
                    vertices.Add((float)p.Z);
                    vertices.Add((float)-p.Y);
                }

                // Quad a, b, c, d splits into triangles a, b, c and a, c, d; offset advances by 4
                // per face, so the second face uses indices 4 to 7.
                indices.Add(offset);
                indices.Add(offset + 1);
                indices.Add(offset + 2);
                indices.Add(offset);
                indices.Add(offset + 2);
                indices.Add(offset + 3);
                offset += 4;
            }

            if (vertices.Count >= 9)
                meshes.Add(new RumMesh { vertices = vertices, indices = indices });
        }
        catch
        {
            // Placeholder is optional.
        }

        return meshes;
    }

    /// <summary>
    /// Counts the faces of non-empty solids and recurses into instance geometry; meshes, and
    /// instances that only expose symbol geometry, add nothing to the count.
    /// </summary>
    private static int EstimateSolidFaceCount(GeometryElement geometry)
    {
        if (geometry == null)
            return 0;

        var faces = 0;
        foreach (var obj in geometry)
        {
            if (obj is Solid solid && solid.Faces.Size > 0)
            {
                faces += solid.Faces.Size;
                continue;
            }

            if (obj is GeometryInstance instance)
            {
                var instanceGeometry = instance.GetInstanceGeometry();
                if (instanceGeometry != null)
                    faces += EstimateSolidFaceCount(instanceGeometry);
            }
        }

        return faces;
    }

    /// <summary>
    /// Thresholds are exclusive: 100001 faces gives 0.10, 40001 gives 0.14, 12001 gives 0.20, and
    /// exactly 12000 stays at 0.32. Math.Min keeps each result no higher than the base LOD.
    /// </summary>
    private static double GetTopographySolidFaceLod(int faceCount)
    {
        // Coarser LOD for larger topography surfaces.
        if (faceCount > 100000)
            return Math.Min(CoarseTriangulationLod, 0.10);

        if (faceCount > 40000)
            return Math.Min(CoarseTriangulationLod, 0.14);

        if (faceCount > 12000)
            return Math.Min(CoarseTriangulationLod, 0.20);

        return CoarseTriangulationLod;
    }

    /// <summary>
    /// Treats geometry that enumerates nothing like null and turns any exception from get_Geometry
    /// into null, so ResolveGeometry can chain its attempts.
    /// </summary>
    private static GeometryElement TryGetGeometry(Element element, Options options)
    {
        if (element == null || options == null)
            return null;

        try
        {
            var geometry = element.get_Geometry(options);
            if (geometry == null)
                return null;

            // Returns on the first object, so this loop only tests whether the geometry is
            // non-empty.
            foreach (var _ in geometry)
                return geometry;

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Collects only mesh-typed geometry so solids are not walked first
    /// and do not exhaust the triangle budget.
    /// </summary>
    private static int WalkDirectMeshesOnly(
        GeometryElement ge,
        Transform current,
        List<RumMesh> output,
        int emittedTriangles,
        int maxTriangles)
    {
        // The cap is checked before each object, so when a nested call fills it the outer loop
        // stops at its next object.
        foreach (var obj in ge)
        {
            // The running count is returned so the caller can go on from it.
            if (emittedTriangles >= maxTriangles)
                return emittedTriangles;

            // Solids are ignored here; only meshes are emitted and only instances are followed.
            if (obj is Mesh mesh && mesh.NumTriangles > 0)
            {
                emittedTriangles = AppendMesh(mesh, current, output, emittedTriangles, maxTriangles);
                continue;
            }

            if (obj is GeometryInstance gInst)
            {
                // Instance geometry comes back already placed in the model, so the current
                // transform passes through unchanged; symbol geometry is in symbol space and needs
                // the instance transform composed onto it.
                var instanceGeometry = gInst.GetInstanceGeometry();
                if (instanceGeometry != null)
                {
                    emittedTriangles = WalkDirectMeshesOnly(
                        instanceGeometry,
                        current,
                        output,
                        emittedTriangles,
                        maxTriangles);
                }
                else
                {
                    var symbolGeometry = gInst.GetSymbolGeometry();
                    if (symbolGeometry != null)
                    {
                        var transformed = current.Multiply(gInst.Transform);
                        emittedTriangles = WalkDirectMeshesOnly(
                            symbolGeometry,
                            transformed,
                            output,
                            emittedTriangles,
                            maxTriangles);
                    }
                }
            }
        }

        return emittedTriangles;
    }

    /// <summary>
    /// Returns the updated running count. Objects that are not a solid, an instance or a mesh, such
    /// as curves, are skipped.
    /// </summary>
    private static int WalkGeometry(
        GeometryElement ge,
        Transform current,
        List<RumMesh> output,
        int emittedTriangles,
        GarbevelMeshBudget budget,
        bool includeLooseMeshes = true)
    {
        foreach (var obj in ge)
        {
            if (emittedTriangles >= budget.MaxTrianglesPerElement)
                return emittedTriangles;

            // Solids with no faces fall through to the mesh test and are therefore skipped.
            if (obj is Solid solid && solid.Faces.Size > 0)
            {
                emittedTriangles = AppendSolid(solid, current, output, emittedTriangles, budget);
                continue;
            }

            if (obj is GeometryInstance inst)
            {
                var instanceGeometry = inst.GetInstanceGeometry();
                if (instanceGeometry != null)
                {
                    emittedTriangles = WalkGeometry(
                        instanceGeometry,
                        current,
                        output,
                        emittedTriangles,
                        budget,
                        includeLooseMeshes);
                }
                else
                {
                    var symbolGeometry = inst.GetSymbolGeometry();
                    if (symbolGeometry != null)
                    {
                        var transformed = current.Multiply(inst.Transform);
                        emittedTriangles = WalkGeometry(
                            symbolGeometry,
                            transformed,
                            output,
                            emittedTriangles,
                            budget,
                            includeLooseMeshes);
                    }
                }

                continue;
            }

            // Loose meshes next to solids (e.g. imported content) are emitted too, under the same
            // triangle limit, unless the caller has emitted them already.
            if (includeLooseMeshes && obj is Mesh mesh && mesh.NumTriangles > 0)
                emittedTriangles = AppendMesh(mesh, current, output, emittedTriangles, budget.MaxTrianglesPerElement);
        }

        return emittedTriangles;
    }

    /// <summary>
    /// The face cap counts only faces that produced triangles, and a cap of 0 disables it. The
    /// triangle cap is checked here before each face and again before each triangle inside
    /// AppendMesh.
    /// </summary>
    private static int AppendSolid(
        Solid solid,
        Transform transform,
        List<RumMesh> output,
        int emittedTriangles,
        GarbevelMeshBudget budget)
    {
        var facesEmitted = 0;

        foreach (Face face in solid.Faces)
        {
            if (budget.MaxFacesPerSolid > 0 && facesEmitted >= budget.MaxFacesPerSolid)
                break;
            if (emittedTriangles >= budget.MaxTrianglesPerElement)
                break;

            // An LOD below 1.0 is passed to Triangulate; a value of 1.0 or more uses the
            // parameterless overload.
            var mesh = budget.FaceTriangulationLod < 1.0
                ? face.Triangulate(budget.FaceTriangulationLod)
                : face.Triangulate();
            if (mesh == null || mesh.NumTriangles == 0)
                continue;

            emittedTriangles = AppendMesh(
                mesh,
                transform,
                output,
                emittedTriangles,
                budget.MaxTrianglesPerElement);
            facesEmitted++;
        }

        return emittedTriangles;
    }

    /// <summary>
    /// Writes each triangle as three fresh vertices with sequential indices, so shared corners are
    /// duplicated; each input mesh becomes at most one output mesh.
    /// </summary>
    private static int AppendMesh(
        Mesh mesh,
        Transform transform,
        List<RumMesh> output,
        int emittedTriangles,
        int maxTriangles)
    {
        var vertices = new List<float>();
        var indices = new List<int>();
        var vertexIndex = 0;

        for (var index = 0; index < mesh.NumTriangles; index++)
        {
            // Example: with 279998 of 280000 triangles already used, a 10-triangle mesh
            // contributes 2 triangles and the method returns 280000.
            if (emittedTriangles >= maxTriangles)
                break;

            var tri = mesh.get_Triangle(index);
            for (var corner = 0; corner < 3; corner++)
            {
                // The point is moved into the caller's frame, then stored as (X, Z, -Y), turning
                // Revit's Z-up axes into a Y-up layout.
                var point = transform.OfPoint(tri.get_Vertex(corner));
                vertices.Add((float)point.X);
                vertices.Add((float)point.Z);
                vertices.Add((float)-point.Y);
                indices.Add(vertexIndex++);
            }

            emittedTriangles++;
        }

        // No mesh is added when the cap was already reached on entry.
        if (vertices.Count >= 9 && indices.Count >= 3)
            output.Add(new RumMesh { vertices = vertices, indices = indices });

        return emittedTriangles;
    }
}
