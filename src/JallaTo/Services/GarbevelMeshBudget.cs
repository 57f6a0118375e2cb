/*
 * Immutable value holding mesh-extraction limits: a face cap per solid, a triangle cap per element
 * and a face triangulation level of detail that defaults to 1.0.
 */
using Autodesk.Revit.DB;
using BeldeVel;

namespace JallaTo.Services
{
    internal readonly struct GarbevelMeshBudget
    {
        public GarbevelMeshBudget(int maxFacesPerSolid, int maxTrianglesPerElement, double faceTriangulationLod = 1.0)
        {
            MaxFacesPerSolid = maxFacesPerSolid;
            MaxTrianglesPerElement = maxTrianglesPerElement;
            FaceTriangulationLod = faceTriangulationLod;
        }

        public int MaxFacesPerSolid { get; }
        public int MaxTrianglesPerElement { get; }
        public double FaceTriangulationLod { get; }
    }
}
