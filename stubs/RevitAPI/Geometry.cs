// Stand-in for the Revit geometry API: vectors, transforms, planar-faced solids built from the model, references, ray casts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitArgumentException = Autodesk.Revit.Exceptions.ArgumentException;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ() : this(0, 0, 0)
        {
        }

        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);

        public XYZ Add(XYZ s) => new XYZ(X + s.X, Y + s.Y, Z + s.Z);
        public XYZ Subtract(XYZ s) => new XYZ(X - s.X, Y - s.Y, Z - s.Z);
        public XYZ Multiply(double f) => new XYZ(X * f, Y * f, Z * f);
        public XYZ Divide(double f) => new XYZ(X / f, Y / f, Z / f);
        public XYZ Negate() => new XYZ(-X, -Y, -Z);
        public double DotProduct(XYZ s) => X * s.X + Y * s.Y + Z * s.Z;
        public XYZ CrossProduct(XYZ s) => new XYZ(Y * s.Z - Z * s.Y, Z * s.X - X * s.Z, X * s.Y - Y * s.X);
        public double GetLength() => Math.Sqrt(DotProduct(this));
        public XYZ Normalize() => GetLength() == 0 ? Zero : Divide(GetLength());
        public double DistanceTo(XYZ s) => Subtract(s).GetLength();
        public bool IsAlmostEqualTo(XYZ s) => IsAlmostEqualTo(s, 1e-9);
        public bool IsAlmostEqualTo(XYZ s, double tolerance) => DistanceTo(s) <= tolerance;

        public double AngleTo(XYZ s)
        {
            double c = Normalize().DotProduct(s.Normalize());
            return Math.Acos(Math.Max(-1, Math.Min(1, c)));
        }

        // Counterclockwise angle around normal from this vector to right, in [0, 2pi)
        public double AngleOnPlaneTo(XYZ right, XYZ normal)
        {
            XYZ n = normal.Normalize();
            XYZ a = Subtract(n * DotProduct(n)), b = right.Subtract(n * right.DotProduct(n));
            double angle = Math.Atan2(n.DotProduct(a.CrossProduct(b)), a.DotProduct(b));
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }

        public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
        public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
        public static XYZ operator -(XYZ a) => a.Negate();
        public static XYZ operator *(XYZ a, double f) => a.Multiply(f);
        public static XYZ operator *(double f, XYZ a) => a.Multiply(f);
        public static XYZ operator /(XYZ a, double f) => a.Divide(f);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:F9}, {1:F9}, {2:F9})", X, Y, Z);
    }

    public class UV
    {
        public UV(double u, double v)
        {
            U = u;
            V = v;
        }

        public double U { get; }
        public double V { get; }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F9}, {1:F9})", U, V);
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
    }

    public class BoundingBoxUV
    {
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV)
        {
            Min = new UV(minU, minV);
            Max = new UV(maxU, maxV);
        }

        public UV Min { get; set; }
        public UV Max { get; set; }
    }

    public class Transform
    {
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;
        public static Transform Identity => new Transform();

        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            XYZ k = axis.Normalize();
            double c = Math.Cos(angle), s = Math.Sin(angle);
            Func<XYZ, XYZ> rotate = v => v * c + k.CrossProduct(v) * s + k * (k.DotProduct(v) * (1 - c));
            var t = new Transform { BasisX = rotate(XYZ.BasisX), BasisY = rotate(XYZ.BasisY), BasisZ = rotate(XYZ.BasisZ) };
            t.Origin = origin - t.OfVector(origin);
            return t;
        }

        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
    }

    public abstract class GeometryObject
    {
        public int Id { get; internal set; } = -1;
    }

    public class Options
    {
        public bool IncludeNonVisibleObjects { get; set; }
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> objects;

        internal GeometryElement(IEnumerable<GeometryObject> objects)
        {
            this.objects = objects.ToList();
        }

        public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement geometry;

        internal GeometryInstance(GeometryElement geometry)
        {
            this.geometry = geometry;
        }

        public GeometryElement GetInstanceGeometry() => geometry;
    }

    public class Solid : GeometryObject
    {
        internal Solid(List<Face> faces)
        {
            Faces = new FaceArray();
            Faces.AddRange(faces);
        }

        public FaceArray Faces { get; }
    }

    public class FaceArray : List<Face>
    {
        public int Size => Count;
    }

    public class EdgeArray : List<Edge>
    {
    }

    public class EdgeArrayArray : List<EdgeArray>
    {
    }

    public abstract class Curve : GeometryObject
    {
        internal XYZ P0, P1;
        public XYZ GetEndPoint(int index) => index == 0 ? P0 : index == 1 ? P1 : throw new RevitArgumentException("index must be 0 or 1.");
    }

    public class Line : Curve
    {
        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2) => new Line { P0 = endpoint1, P1 = endpoint2 };
    }

    public class Edge : GeometryObject
    {
        private readonly XYZ a, b;

        internal Edge(XYZ a, XYZ b)
        {
            this.a = a;
            this.b = b;
        }

        public IList<XYZ> Tessellate() => new List<XYZ> { a, b };
    }

    public class Mesh : GeometryObject
    {
        private readonly XYZ normal;

        internal Mesh(XYZ normal)
        {
            this.normal = normal;
        }

        public IList<XYZ> GetNormals() => new List<XYZ> { normal };
    }

    // A planar polygon with holes, numbered per element; equal when it is the same element's same face.
    public abstract class Face : GeometryObject
    {
        internal readonly Element Owner;
        internal readonly XYZ N, O, Xv, Yv;
        internal readonly List<List<XYZ>> Loops;
        internal readonly bool IsReveal;
        private readonly List<List<UV>> uvLoops;
        private readonly ElementId material;

        internal Face(Element owner, int index, XYZ normal, List<XYZ> outer, IEnumerable<List<XYZ>> holes, ElementId material, bool reveal)
        {
            Owner = owner;
            Id = index;
            N = normal.Normalize();
            this.material = material;
            IsReveal = reveal;
            Loops = new List<List<XYZ>> { Build.Oriented(outer, N, true) };
            Loops.AddRange((holes ?? Enumerable.Empty<List<XYZ>>()).Select(h => Build.Oriented(h, N, false)));
            O = Loops[0][0];
            Xv = (Loops[0][1] - O).Normalize();
            Yv = N.CrossProduct(Xv);
            uvLoops = Loops.Select(l => l.Select(toUV).ToList()).ToList();
        }

        private UV toUV(XYZ p) => new UV((p - O).DotProduct(Xv), (p - O).DotProduct(Yv));

        public double Area => uvLoops.Sum(l => Enumerable.Range(0, l.Count)
            .Sum(i => l[i].U * l[(i + 1) % l.Count].V - l[(i + 1) % l.Count].U * l[i].V) / 2);

        public ElementId MaterialElementId =>
            Owner.Document.Paints.TryGetValue((Owner.Id.Value, Id), out ElementId painted) ? painted : material;

        public EdgeArrayArray EdgeLoops
        {
            get
            {
                var loops = new EdgeArrayArray();
                foreach (List<XYZ> loop in Loops)
                {
                    var edges = new EdgeArray();
                    edges.AddRange(loop.Select((p, i) => new Edge(p, loop[(i + 1) % loop.Count])));
                    loops.Add(edges);
                }
                return loops;
            }
        }

        public Reference Reference => new Reference(Owner.Id, Id, null);
        /// <summary>
        /// Faces are never split into regions in this stub, so these always report none; Revit
        /// reports regions for faces that have been split.
        /// </summary>
        public bool HasRegions => false;
        public IList<Face> GetRegions() => new List<Face>();
        public XYZ ComputeNormal(UV point) => N;
        public XYZ Evaluate(UV uv) => O + Xv * uv.U + Yv * uv.V;
        /// <summary>
        /// The mesh here holds only the face normal, with no vertices or triangles, unlike Revit,
        /// which triangulates the face.
        /// </summary>
        public Mesh Triangulate() => new Mesh(N);

        public BoundingBoxUV GetBoundingBox()
        {
            List<UV> all = uvLoops.SelectMany(l => l).ToList();
            return new BoundingBoxUV(all.Min(p => p.U), all.Min(p => p.V), all.Max(p => p.U), all.Max(p => p.V));
        }

        // Even-odd rule over the outer loop and the holes
        public bool IsInside(UV point)
        {
            bool inside = false;
            foreach (List<UV> l in uvLoops)
                for (int i = 0, j = l.Count - 1; i < l.Count; j = i++)
                    if ((l[i].V > point.V) != (l[j].V > point.V)
                        && point.U < (l[j].U - l[i].U) * (point.V - l[i].V) / (l[j].V - l[i].V) + l[i].U)
                        inside = !inside;
            return inside;
        }

        // Distance factor t along origin + t * direction where the ray meets this face, or -1
        internal double Hit(XYZ origin, XYZ direction)
        {
            double den = direction.DotProduct(N);
            if (Math.Abs(den) < 1e-12) return -1;
            double t = (O - origin).DotProduct(N) / den;
            return t > 0 && IsInside(toUV(origin + direction * t)) ? t : -1;
        }

        // A point of the face (not in a hole), for picks
        internal XYZ InteriorPoint()
        {
            BoundingBoxUV box = GetBoundingBox();
            for (int n = 2; n < 64; n *= 2)
                for (int i = 1; i < n; i += 2)
                    for (int j = 1; j < n; j += 2)
                    {
                        var uv = new UV(box.Min.U + (box.Max.U - box.Min.U) * i / n, box.Min.V + (box.Max.V - box.Min.V) * j / n);
                        if (IsInside(uv)) return Evaluate(uv);
                    }
            return O;
        }

        public override bool Equals(object obj) =>
            obj is Face f && f.Owner.Document == Owner.Document && f.Owner.Id == Owner.Id && f.Id == Id;

        public override int GetHashCode() => Owner.Id.GetHashCode() * 397 ^ Id;
    }

    public class PlanarFace : Face
    {
        internal PlanarFace(Element owner, int index, XYZ normal, List<XYZ> outer, IEnumerable<List<XYZ>> holes, ElementId material, bool reveal = false)
            : base(owner, index, normal, outer, holes, material, reveal)
        {
        }

        public XYZ FaceNormal => N;
        public XYZ Origin => O;
        public XYZ XVector => Xv;
        public XYZ YVector => Yv;
    }

    /// <summary>
    /// This abstract class has a private constructor, and so has RuledFace below, so no instance of
    /// either can exist in this stub: every face is planar and type tests against these classes
    /// fail. Revit returns such faces for curved and ruled surfaces.
    /// </summary>
    public abstract class CylindricalFace : Face
    {
        private CylindricalFace() : base(null, 0, null, null, null, null, false)
        {
        }
    }

    public abstract class RuledFace : Face
    {
        private RuledFace() : base(null, 0, null, null, null, null, false)
        {
        }
    }

    internal static class Build
    {
        // Loop turned counterclockwise (outer) or clockwise (hole) about the normal
        internal static List<XYZ> Oriented(List<XYZ> loop, XYZ normal, bool counterclockwise)
        {
            XYZ newell = XYZ.Zero;
            for (int i = 0; i < loop.Count; i++) newell += loop[i].CrossProduct(loop[(i + 1) % loop.Count]);
            var result = loop.ToList();
            if (newell.DotProduct(normal) > 0 != counterclockwise) result.Reverse();
            return result;
        }

        // A prism: the profile (outer loop and holes, in a plane normal to direction) swept by length along direction.
        // Faces: the far face (normal = direction), the profile face, the outer loop's sides, the holes' sides (reveals).
        internal static Solid Extrude(Element owner, int firstIndex, List<XYZ> outer, List<List<XYZ>> holes, XYZ direction, double length, ElementId material)
        {
            XYZ dir = direction.Normalize(), v = dir * length;
            outer = Oriented(outer, dir, true);
            holes = holes.Select(h => Oriented(h, dir, false)).ToList();
            int index = firstIndex;
            var faces = new List<Face>
            {
                new PlanarFace(owner, index++, dir, outer.Select(p => p + v).ToList(), holes.Select(h => h.Select(p => p + v).ToList()), material),
                new PlanarFace(owner, index++, -dir, outer, holes, material)
            };
            foreach (List<XYZ> loop in new[] { outer }.Concat(holes))
                for (int i = 0; i < loop.Count; i++)
                {
                    XYZ a = loop[i], b = loop[(i + 1) % loop.Count];
                    faces.Add(new PlanarFace(owner, index++, (b - a).CrossProduct(dir), new List<XYZ> { a, b, b + v, a + v }, null, material, loop != outer));
                }
            return new Solid(faces);
        }

        internal static List<XYZ> Rectangle(XYZ corner, XYZ side1, XYZ side2) =>
            new List<XYZ> { corner, corner + side1, corner + side1 + side2, corner + side2 };
    }

    // An element ("ID") or one of its faces ("ID:FACE:SURFACE" in the stable representation)
    public class Reference
    {
        internal readonly int FaceIndex;

        internal Reference(ElementId id, int faceIndex, XYZ point)
        {
            ElementId = id;
            FaceIndex = faceIndex;
            GlobalPoint = point;
        }

        public Reference(Element element) : this(element.Id, -1, null)
        {
        }

        public ElementId ElementId { get; }
        public XYZ GlobalPoint { get; }

        /// <summary>
        /// The stub builds the string from the numeric element id and the face index; Revit builds
        /// its stable representation from the element's unique id.
        /// </summary>
        public string ConvertToStableRepresentation(Document document) =>
            FaceIndex < 0 ? ElementId.ToString() : ElementId + ":" + FaceIndex + ":SURFACE";

        public static Reference ParseFromStableRepresentation(Document document, string representation)
        {
            string[] parts = (representation ?? "").Split(':');
            bool ok = long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long id);
            int face = -1;
            ok &= parts.Length == 1 || parts.Length == 3 && parts[2] == "SURFACE"
                && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out face);
            Element element = ok ? document.GetElement(new ElementId(id)) : null;
            if (element == null || face >= element.AllFaces().Count)
                throw new RevitArgumentException("'" + representation + "' is not a valid stable representation of a reference.");
            return new Reference(element.Id, face, null);
        }
    }

    public enum ShellLayerType
    {
        Interior = 0,
        Exterior = 1
    }

    public static class HostObjectUtils
    {
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType side)
        {
            if (!(hostObject is Wall)) throw new RevitArgumentException("The host object is not a wall.");
            // This stub always returns exactly one reference, face 0 for the exterior and face 1
            // for the interior, whatever the wall's shape; Revit can return several side faces.
            return new List<Reference> { new Reference(hostObject.Id, side == ShellLayerType.Exterior ? 0 : 1, null) };
        }

        public static IList<Reference> GetTopFaces(HostObject hostObject) => facing(hostObject, 1);
        public static IList<Reference> GetBottomFaces(HostObject hostObject) => facing(hostObject, -1);

        private static IList<Reference> facing(HostObject host, int z) =>
            host.AllFaces().Where(f => !f.IsReveal && f.N.Z * z > 0.5).Select(f => f.Reference).ToList();
    }

    public enum JoinType
    {
        Abut = 0,
        Miter = 1,
        SquareOff = 2
    }

    public static class WallUtils
    {
        /// <summary>
        /// This stub always returns true and ignores both arguments; Revit returns false at an end
        /// where wall joins have been disallowed.
        /// </summary>
        public static bool IsWallJoinAllowedAtEnd(Wall wall, int end) => true;
    }

    public enum FindReferenceTarget
    {
        Element = 0,
        Mesh = 1,
        Edge = 2,
        Curve = 3,
        Face = 4,
        All = 5
    }

    public class ReferenceWithContext
    {
        private readonly Reference reference;

        internal ReferenceWithContext(Reference reference, double proximity)
        {
            this.reference = reference;
            Proximity = proximity;
        }

        public double Proximity { get; }
        public Reference GetReference() => reference;
    }

    // Casts rays against the faces of the elements that pass the filter (faces gathered at the first ray)
    public class ReferenceIntersector
    {
        private readonly ElementFilter filter;
        private readonly FindReferenceTarget target;
        private readonly View3D view;
        private List<Face> faces;

        public ReferenceIntersector(ElementFilter filter, FindReferenceTarget targetType, View3D view3d)
        {
            this.filter = filter;
            target = targetType;
            view = view3d ?? throw new RevitArgumentException("A 3D view is needed.");
        }

        /// <summary>
        /// Stored but never read in this stub, so linked documents are not searched even when it is
        /// set; Revit searches them when it is true.
        /// </summary>
        public bool FindReferencesInRevitLinks { get; set; }

        // The nearest face hit farther than 1e-6 ft along the ray
        public ReferenceWithContext FindNearest(XYZ origin, XYZ direction)
        {
            // Unlike Revit, which considers only elements visible in the given 3D view, this stub
            // tests every non-type element of the view's document. It also gathers the faces once,
            // on the first call, so elements added or moved later are not seen.
            double length = direction.GetLength();
            if (length == 0) throw new RevitArgumentException("The direction is zero length.");
            faces = faces ?? view.Document.Elements.Where(e => !(e is ElementType) && (filter == null || filter.PassesFilter(e)))
                .SelectMany(e => e.AllFaces()).ToList();
            ReferenceWithContext nearest = null;
            foreach (Face f in faces)
            {
                double t = f.Hit(origin, direction);
                if (t * length > 1e-6 && (nearest == null || t * length < nearest.Proximity))
                    nearest = new ReferenceWithContext(new Reference(f.Owner.Id, target == FindReferenceTarget.Element ? -1 : f.Id, origin + direction * t), t * length);
            }
            return nearest;
        }
    }
}
