// Stand-in for Revit's API (Autodesk.Revit.DB geometry), which can't be had outside Revit: points,
// transforms and tessellated geometry built by a test, with real transform math.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    /// <summary>Starts as the identity; the basis vectors are the columns, Origin the translation.</summary>
    public class Transform
    {
        public static Transform Identity => new Transform();

        public XYZ BasisX { get; set; } = new XYZ(1, 0, 0);
        public XYZ BasisY { get; set; } = new XYZ(0, 1, 0);
        public XYZ BasisZ { get; set; } = new XYZ(0, 0, 1);
        public XYZ Origin { get; set; } = new XYZ(0, 0, 0);

        public XYZ OfPoint(XYZ point)
        {
            var v = OfVector(point);
            return new XYZ(v.X + Origin.X, v.Y + Origin.Y, v.Z + Origin.Z);
        }

        /// <summary>This transform applied after <paramref name="right"/>.</summary>
        public Transform Multiply(Transform right) => new Transform
        {
            BasisX = OfVector(right.BasisX),
            BasisY = OfVector(right.BasisY),
            BasisZ = OfVector(right.BasisZ),
            Origin = OfPoint(right.Origin)
        };

        private XYZ OfVector(XYZ v) => new XYZ(
            BasisX.X * v.X + BasisY.X * v.Y + BasisZ.X * v.Z,
            BasisX.Y * v.X + BasisY.Y * v.Y + BasisZ.Y * v.Z,
            BasisX.Z * v.X + BasisY.Z * v.Y + BasisZ.Z * v.Z);
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }

    public enum ViewDetailLevel { Coarse, Medium, Fine }

    public class Options
    {
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public bool IncludeNonVisibleObjects { get; set; }
        public bool ComputeReferences { get; set; }
    }

    public class GeometryObject { }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _objects;

        public GeometryElement(params GeometryObject[] objects)
        {
            _objects = objects.ToList();
        }

        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Solid : GeometryObject
    {
        public Solid(params Face[] faces)
        {
            Faces = new FaceArray(faces);
        }

        public FaceArray Faces { get; }
    }

    public class FaceArray : IEnumerable<Face>
    {
        private readonly List<Face> _faces;

        public FaceArray(IEnumerable<Face> faces)
        {
            _faces = faces.ToList();
        }

        public int Size => _faces.Count;

        public IEnumerator<Face> GetEnumerator() => _faces.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A face given by its triangles; triangulating it at any level gives them back.</summary>
    public class Face
    {
        private readonly Mesh _triangles;

        public Face(Mesh triangles)
        {
            _triangles = triangles;
        }

        public Mesh Triangulate() => _triangles;

        /// <summary>
        /// Revit makes the triangulation finer as levelOfDetail rises from 0 to 1, but this stub
        /// ignores the argument.
        /// </summary>
        public Mesh Triangulate(double levelOfDetail) => _triangles;
    }

    public class Mesh : GeometryObject
    {
        private readonly List<MeshTriangle> _triangles;

        public Mesh(params MeshTriangle[] triangles)
        {
            _triangles = triangles.ToList();
        }

        public int NumTriangles => _triangles.Count;

        public MeshTriangle get_Triangle(int index) => _triangles[index];
    }

    public class MeshTriangle
    {
        private readonly XYZ[] _vertices;

        public MeshTriangle(XYZ a, XYZ b, XYZ c)
        {
            _vertices = new[] { a, b, c };
        }

        public XYZ get_Vertex(int index) => _vertices[index];
    }

    /// <summary>
    /// Symbol geometry placed by Transform. GetInstanceGeometry gives InstanceGeometry, the
    /// geometry already in model space, when a test sets it, and null otherwise.
    /// </summary>
    public class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement _symbolGeometry;

        public GeometryInstance(GeometryElement symbolGeometry, Transform transform)
        {
            _symbolGeometry = symbolGeometry;
            Transform = transform;
        }

        public Transform Transform { get; }
        public GeometryElement InstanceGeometry { get; set; }

        /// <summary>
        /// Revit derives this from the symbol geometry and Transform, while this stub computes
        /// nothing from them.
        /// </summary>
        public GeometryElement GetInstanceGeometry() => InstanceGeometry;

        public GeometryElement GetSymbolGeometry() => _symbolGeometry;
    }
}
