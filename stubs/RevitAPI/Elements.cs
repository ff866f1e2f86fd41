// Stand-in for the Revit element classes (walls, slabs, family instances, rooms, views, materials...) with computed geometry.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RevitArgumentException = Autodesk.Revit.Exceptions.ArgumentException;

namespace Autodesk.Revit.DB
{
    public class Element
    {
        private string name;
        internal readonly List<InternalDefinition> Own = new List<InternalDefinition>();
        internal readonly Dictionary<InternalDefinition, object> Values = new Dictionary<InternalDefinition, object>();

        internal Element(Document document, string categoryName, string name)
        {
            Document = document;
            Category = categoryName == null ? null : document.Settings.Categories.get_Item(categoryName);
            this.name = name;
        }

        public ElementId Id { get; internal set; }
        public Document Document { get; }
        public Category Category { get; internal set; }
        public virtual Location Location => null;

        public virtual string Name
        {
            get => name;
            set
            {
                string old = name;
                Document.Change(() => name = old);
                name = value;
            }
        }

        // Own parameters, then the project parameters bound to the category (instances only)
        public ParameterSet Parameters
        {
            get
            {
                var set = new ParameterSet();
                // An ElementType gets no bound project parameters here, whereas Revit shows
                // type-bound project parameters on types. Built-in parameters appear only when a
                // definition for them is in Own, while Revit lists its built-in parameters on
                // every element.
                IEnumerable<InternalDefinition> bound = this is ElementType ? Enumerable.Empty<InternalDefinition>() : Document.ParameterBindings.BoundTo(Category);
                set.AddRange(OwnDefinitions.Concat(bound).Select(d => new Parameter(this, d)));
                return set;
            }
        }

        internal virtual IEnumerable<InternalDefinition> OwnDefinitions => Own;
        public IList<Parameter> GetParameters(string name) => Parameters.Where(p => p.Definition.Name == name).ToList();
        public Parameter get_Parameter(BuiltInParameter parameterId) => Parameters.FirstOrDefault(p => p.Id.Value == (long)parameterId);
        public virtual ElementId GetTypeId() => ElementId.InvalidElementId;

        /// <summary>
        /// Options is ignored, so detail level, view and reference computation change nothing here,
        /// unlike in Revit.
        /// </summary>
        public GeometryElement get_Geometry(Options options)
        {
            List<GeometryObject> objects = Geometry();
            return objects == null ? null : new GeometryElement(objects);
        }

        internal virtual List<GeometryObject> Geometry() => null;

        // Faces in their numbering order (solids, then solids inside instances)
        internal List<Face> AllFaces()
        {
            var faces = new List<Face>();
            void add(IEnumerable<GeometryObject> objects)
            {
                foreach (GeometryObject o in objects)
                    if (o is Solid s) faces.AddRange(s.Faces);
                    else if (o is GeometryInstance g) add(g.GetInstanceGeometry());
            }
            add(Geometry() ?? new List<GeometryObject>());
            return faces;
        }

        /// <summary>
        /// Only face references resolve here, by FaceIndex into the order AllFaces builds. Any
        /// other reference, or one to another element, gives null, while Revit also resolves edges
        /// and other geometry.
        /// </summary>
        public GeometryObject GetGeometryObjectFromReference(Reference reference)
        {
            if (reference.ElementId != Id || reference.FaceIndex < 0) return null;
            List<Face> faces = AllFaces();
            return reference.FaceIndex < faces.Count ? faces[reference.FaceIndex] : null;
        }

        internal object Value(BuiltInParameter p) =>
            Values.FirstOrDefault(v => v.Key.Id.Value == (long)p).Value;
    }

    public class ElementType : Element
    {
        internal ElementType(Document document, string categoryName, string name) : base(document, categoryName, name)
        {
        }
    }

    public class ParameterSet : List<Parameter>
    {
    }

    public class ElementSet : List<Element>
    {
    }

    public class ElementArray : List<Element>
    {
        public bool IsEmpty => Count == 0;
    }

    public class Category
    {
        internal Category(string name, BuiltInCategory builtInCategory)
        {
            Name = name;
            BuiltInCategory = builtInCategory;
            Id = new ElementId(builtInCategory);
        }

        public string Name { get; }
        public ElementId Id { get; }
        public BuiltInCategory BuiltInCategory { get; }
    }

    public class Categories
    {
        private readonly List<Category> list = new List<(string, BuiltInCategory)>
        {
            ("Walls", BuiltInCategory.OST_Walls), ("Windows", BuiltInCategory.OST_Windows), ("Doors", BuiltInCategory.OST_Doors),
            ("Floors", BuiltInCategory.OST_Floors), ("Roofs", BuiltInCategory.OST_Roofs), ("Ceilings", BuiltInCategory.OST_Ceilings),
            ("Generic Models", BuiltInCategory.OST_GenericModel), ("Rooms", BuiltInCategory.OST_Rooms), ("Areas", BuiltInCategory.OST_Areas),
            ("Levels", BuiltInCategory.OST_Levels), ("Project Information", BuiltInCategory.OST_ProjectInformation),
            ("Materials", BuiltInCategory.OST_Materials), ("Spaces", BuiltInCategory.OST_MEPSpaces),
            ("Schedules", BuiltInCategory.OST_Schedules), ("Views", BuiltInCategory.OST_Views)
        }.Select(c => new Category(c.Item1, c.Item2)).ToList();

        internal Categories()
        {
        }

        public Category get_Item(BuiltInCategory categoryId) => list.FirstOrDefault(c => c.BuiltInCategory == categoryId);
        public Category get_Item(string name) => list.FirstOrDefault(c => c.Name == name);
    }

    public class Settings
    {
        internal Settings()
        {
        }

        public Categories Categories { get; } = new Categories();
    }

    public class CategorySet : List<Category>
    {
        public bool IsEmpty => Count == 0;

        public bool Insert(Category category)
        {
            if (category == null || Contains(category)) return false;
            Add(category);
            return true;
        }
    }

    public abstract class Location
    {
    }

    public class LocationPoint : Location
    {
        internal LocationPoint(XYZ point)
        {
            Point = point;
        }

        public XYZ Point { get; }
    }

    public class LocationCurve : Location
    {
        private readonly Wall wall;

        internal LocationCurve(Wall wall)
        {
            this.wall = wall;
        }

        public Curve Curve => Line.CreateBound(wall.Start, wall.End);

        // The other walls with an end point at this end
        public ElementArray GetElementsAtJoin(int end)
        {
            XYZ p = Curve.GetEndPoint(end);
            var joined = new ElementArray();
            // Joins are judged by geometry alone: any wall with an end within 1e-4 of this end
            // point counts, and only walls are returned, whereas Revit reports the elements
            // actually joined there.
            joined.AddRange(wall.Document.Elements.OfType<Wall>()
                .Where(w => w != wall && (w.Start.DistanceTo(p) < 1e-4 || w.End.DistanceTo(p) < 1e-4)));
            return joined;
        }

        public JoinType GetJoinType(int end) => wall.Joins[end];

        public void SetJoinType(int end, JoinType type)
        {
            JoinType old = wall.Joins[end];
            wall.Document.Change(() => wall.Joins[end] = old);
            wall.Joins[end] = type;
        }
    }

    public class Family : Element
    {
        internal readonly List<InternalDefinition> TypeDefinitions = new List<InternalDefinition>();

        internal Family(Document document, string categoryName, string name) : base(document, null, name)
        {
            FamilyCategory = document.Settings.Categories.get_Item(categoryName);
        }

        public Category FamilyCategory { get; }

        public ISet<ElementId> GetFamilySymbolIds() =>
            new HashSet<ElementId>(Document.Elements.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id));
    }

    public class FamilySymbol : ElementType
    {
        internal FamilySymbol(Family family, string name) : base(family.Document, family.FamilyCategory.Name, name)
        {
            Family = family;
        }

        public Family Family { get; }
        public string FamilyName => Family.Name;
        internal override IEnumerable<InternalDefinition> OwnDefinitions => Own.Concat(Family.TypeDefinitions);
    }

    public class FamilyInstance : Element
    {
        internal double Position, Sill;
        internal XYZ BoxMin, BoxMax;

        internal FamilyInstance(FamilySymbol symbol, Element host) : base(symbol.Document, symbol.Category.Name, null)
        {
            Symbol = symbol;
            Host = host;
        }

        public FamilySymbol Symbol { get; }
        public Element Host { get; }
        internal override IEnumerable<InternalDefinition> OwnDefinitions => Own.Concat(Symbol.Family.Own);
        public override string Name => Symbol.Name;
        public override ElementId GetTypeId() => Symbol.Id;
        private Wall wall => Host as Wall;
        /// <summary>
        /// Unhosted instances always face +Y with the hand along +X, since this stub keeps no
        /// rotation, while Revit derives both from the instance's transform.
        /// </summary>
        public XYZ FacingOrientation => wall?.Exterior ?? XYZ.BasisY;
        public XYZ HandOrientation => wall?.Direction ?? XYZ.BasisX;
        internal double Width => typeLength("Width");
        internal double Height => typeLength("Height");

        private double typeLength(string name) =>
            Symbol.GetParameters(name).FirstOrDefault()?.AsDouble() ?? throw new RevitArgumentException("The type '" + Symbol.Name + "' has no '" + name + "'.");

        internal XYZ Center => wall != null ? wall.Start + wall.Direction * Position + XYZ.BasisZ * (Sill + Height / 2)
            : BoxMin != null ? (BoxMin + BoxMax) / 2 : XYZ.Zero;

        public override Location Location => new LocationPoint(Center);

        // A thin glass pane centred in the host opening, or the box
        internal override List<GeometryObject> Geometry()
        {
            Solid solid;
            if (wall != null)
            {
                // Family geometry is not modelled: every hosted instance becomes a 2 cm pane of
                // the Glass material whatever its family, unlike Revit, which returns the family's
                // own solids.
                double pane = 0.02 / 0.3048;
                XYZ corner = Center - wall.Exterior * (pane / 2) - wall.Direction * (Width / 2) - XYZ.BasisZ * (Height / 2);
                solid = Build.Extrude(this, 0, Build.Rectangle(corner, wall.Direction * Width, XYZ.BasisZ * Height),
                    new List<List<XYZ>>(), wall.Exterior, pane, Document.MaterialFor("Glass"));
            }
            else if (BoxMin != null)
            {
                XYZ size = BoxMax - BoxMin;
                solid = Build.Extrude(this, 0, Build.Rectangle(BoxMin, XYZ.BasisX * size.X, XYZ.BasisY * size.Y),
                    new List<List<XYZ>>(), XYZ.BasisZ, size.Z, Document.MaterialFor(Category.Name));
            }
            else return null;
            return new List<GeometryObject> { new GeometryInstance(new GeometryElement(new[] { solid })) };
        }
    }

    // Slabs (floors, roofs, ceilings) are prisms of the boundary polygon: top at level elevation + offset, thickness downwards
    public class HostObject : Element
    {
        internal List<XYZ> Boundary;
        internal double Top, Thickness;

        internal HostObject(Document document, string categoryName, string name) : base(document, categoryName, name)
        {
        }

        /// <summary>
        /// All four flags are ignored, and every family instance hosted by this element is
        /// returned, whereas Revit includes or leaves out openings, shadows and embedded walls by
        /// these flags.
        /// </summary>
        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts) =>
            Document.Elements.OfType<FamilyInstance>().Where(i => i.Host == this).Select(i => i.Id).ToList();

        internal override List<GeometryObject> Geometry() => new List<GeometryObject>
        {
            Build.Extrude(this, 0, Boundary.Select(p => new XYZ(p.X, p.Y, Top - Thickness)).ToList(), new List<List<XYZ>>(),
                XYZ.BasisZ, Thickness, Document.MaterialFor(Category.Name))
        };
    }

    // Straight, exterior on the left of start -> end; the solid has the openings of its inserts cut through
    public class Wall : HostObject
    {
        internal XYZ Start, End;
        internal double Height;
        internal readonly JoinType[] Joins = { JoinType.Abut, JoinType.Abut };

        internal Wall(Document document, string name) : base(document, "Walls", name)
        {
        }

        internal XYZ Direction => (End - Start).Normalize();
        internal XYZ Exterior => XYZ.BasisZ.CrossProduct(Direction);
        public override Location Location => new LocationCurve(this);
        public XYZ Orientation => Exterior;
        /// <summary>
        /// This is always null here, so every wall behaves as a basic wall, while Revit returns the
        /// grid of a curtain wall.
        /// </summary>
        public CurtainGrid CurtainGrid => null;

        internal override List<GeometryObject> Geometry()
        {
            XYZ d = Direction, corner = Start - Exterior * (Thickness / 2);
            var openings = Document.Elements.OfType<FamilyInstance>().Where(i => i.Host == this)
                .Select(i => Build.Rectangle(corner + d * (i.Position - i.Width / 2) + XYZ.BasisZ * i.Sill, d * i.Width, XYZ.BasisZ * i.Height))
                .ToList();
            return new List<GeometryObject>
            {
                Build.Extrude(this, 0, Build.Rectangle(corner, End - Start, XYZ.BasisZ * Height), openings, Exterior, Thickness, Document.MaterialFor("Walls"))
            };
        }
    }

    public class CurtainGrid
    {
        internal CurtainGrid()
        {
        }

        public ICollection<ElementId> GetPanelIds() => new List<ElementId>();
        public ICollection<ElementId> GetVGridLineIds() => new List<ElementId>();
        public ICollection<ElementId> GetUGridLineIds() => new List<ElementId>();
    }

    public class CeilingAndFloor : HostObject
    {
        internal CeilingAndFloor(Document document, string categoryName, string name) : base(document, categoryName, name)
        {
        }
    }

    public class Floor : CeilingAndFloor
    {
        internal Floor(Document document, string name) : base(document, "Floors", name)
        {
        }
    }

    public class Ceiling : CeilingAndFloor
    {
        internal Ceiling(Document document, string name) : base(document, "Ceilings", name)
        {
        }
    }

    public class RoofBase : HostObject
    {
        internal RoofBase(Document document, string name) : base(document, "Roofs", name)
        {
        }
    }

    public class FootPrintRoof : RoofBase
    {
        internal FootPrintRoof(Document document, string name) : base(document, name)
        {
        }
    }

    public class Level : Element
    {
        internal Level(Document document, string name) : base(document, "Levels", name)
        {
        }

        public double Elevation => (double)Value(BuiltInParameter.LEVEL_ELEV);
    }

    // Name, number, area and level live in built-in parameters
    public class SpatialElement : Element
    {
        internal SpatialElement(Document document, string categoryName) : base(document, categoryName, null)
        {
        }

        public override string Name
        {
            get => (string)Value(BuiltInParameter.ROOM_NAME);
            set => get_Parameter(BuiltInParameter.ROOM_NAME).Set(value);
        }

        public double Area => (double?)Value(BuiltInParameter.ROOM_AREA) ?? 0;
    }

    public class Area : SpatialElement
    {
        internal Area(Document document) : base(document, "Areas")
        {
        }
    }

    public class ProjectInfo : Element
    {
        internal ProjectInfo(Document document) : base(document, "Project Information", "Project Information")
        {
        }
    }

    public class Material : Element
    {
        private Color color = new Color(127, 127, 127), patternColor = new Color(0, 0, 0);
        private bool renderShading = true;
        private ElementId patternId = ElementId.InvalidElementId;

        internal Material(Document document, string name) : base(document, "Materials", name)
        {
        }

        public static ElementId Create(Document document, string name)
        {
            if (document.Elements.OfType<Material>().Any(m => m.Name == name))
                throw new RevitArgumentException("A material named '" + name + "' already exists.");
            return document.Add(new Material(document, name)).Id;
        }

        private T set<T>(T old, Action<T> apply, T value)
        {
            Document.Change(() => apply(old));
            apply(value);
            return value;
        }

        public Color Color { get => color; set => set(color, v => color = v, value); }
        public bool UseRenderAppearanceForShading { get => renderShading; set => set(renderShading, v => renderShading = v, value); }
        public Color SurfaceForegroundPatternColor { get => patternColor; set => set(patternColor, v => patternColor = v, value); }
        public ElementId SurfaceForegroundPatternId { get => patternId; set => set(patternId, v => patternId = v, value); }
    }

    public class FillPattern
    {
        internal FillPattern(bool solid)
        {
            IsSolidFill = solid;
        }

        public bool IsSolidFill { get; }
    }

    public class FillPatternElement : Element
    {
        internal FillPatternElement(Document document, string name) : base(document, null, name)
        {
        }

        /// <summary>
        /// Solidity is judged by the element's name alone, not by the pattern's definition as in
        /// Revit.
        /// </summary>
        public FillPattern GetFillPattern() => new FillPattern(Name == "<Solid fill>");
    }

    public enum ViewFamily
    {
        Invalid = 0,
        ThreeDimensional = 102,
        Schedule = 110
    }

    public class ViewFamilyType : ElementType
    {
        internal ViewFamilyType(Document document, string name, ViewFamily family) : base(document, null, name)
        {
            ViewFamily = family;
        }

        public ViewFamily ViewFamily { get; }
    }

    public enum ViewDisplayBackgroundImageFlags
    {
        None = 0,
        DontStretch = 1
    }

    public class ViewDisplayBackground
    {
        private ViewDisplayBackground()
        {
        }

        /// <summary>
        /// The flags and both offsets are ignored. Only the file's existence is checked, and the
        /// returned background holds no image.
        /// </summary>
        public static ViewDisplayBackground CreateImage(string path, ViewDisplayBackgroundImageFlags flags, UV offset, UV offset2) =>
            File.Exists(path) ? new ViewDisplayBackground() : throw new RevitArgumentException("The image file '" + path + "' does not exist.");
    }

    public class OverrideGraphicSettings
    {
        public bool Halftone { get; private set; }
        public int Transparency { get; private set; }
        public Color SurfaceForegroundPatternColor { get; private set; }
        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;

        public OverrideGraphicSettings SetHalftone(bool halftone)
        {
            Halftone = halftone;
            return this;
        }

        public OverrideGraphicSettings SetSurfaceTransparency(int transparency)
        {
            if (transparency < 0 || transparency > 100) throw new RevitArgumentException("Transparency must be 0 to 100.");
            Transparency = transparency;
            return this;
        }

        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color)
        {
            SurfaceForegroundPatternColor = color;
            return this;
        }

        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId fillPatternId)
        {
            SurfaceForegroundPatternId = fillPatternId;
            return this;
        }
    }

    public class View : Element
    {
        private ViewDisplayBackground background;
        private readonly List<ElementId> filters = new List<ElementId>();
        private readonly Dictionary<ElementId, bool> visibility = new Dictionary<ElementId, bool>();
        private readonly Dictionary<ElementId, OverrideGraphicSettings> overrides = new Dictionary<ElementId, OverrideGraphicSettings>();

        internal View(Document document, string categoryName, string name) : base(document, categoryName, name)
        {
        }

        public SunAndShadowSettings SunAndShadowSettings { get; internal set; }

        public override string Name
        {
            get => base.Name;
            set
            {
                if (Document.Elements.OfType<View>().Any(v => v != this && v.Name == value))
                    throw new RevitArgumentException("A view named '" + value + "' already exists.");
                base.Name = value;
            }
        }

        public ViewDisplayBackground GetBackground() => background;

        public void SetBackground(ViewDisplayBackground newBackground)
        {
            ViewDisplayBackground old = background;
            Document.Change(() => background = old);
            background = newBackground;
        }

        public ICollection<ElementId> GetFilters() => filters.ToList();

        public void AddFilter(ElementId filterElementId)
        {
            if (!(Document.GetElement(filterElementId) is ParameterFilterElement) || filters.Contains(filterElementId))
                throw new RevitArgumentException("The filter can't be added to the view.");
            Document.Change(() => filters.Remove(filterElementId));
            filters.Add(filterElementId);
        }

        public bool GetFilterVisibility(ElementId filterElementId) => !visibility.TryGetValue(filterElementId, out bool v) || v;
        public void SetFilterVisibility(ElementId filterElementId, bool visible) => setFor(visibility, filterElementId, visible);
        public OverrideGraphicSettings GetFilterOverrides(ElementId filterElementId) =>
            overrides.TryGetValue(filterElementId, out OverrideGraphicSettings o) ? o : new OverrideGraphicSettings();
        public void SetFilterOverrides(ElementId filterElementId, OverrideGraphicSettings settings) => setFor(overrides, filterElementId, settings);

        private void setFor<T>(Dictionary<ElementId, T> map, ElementId id, T value)
        {
            if (!filters.Contains(id)) throw new RevitArgumentException("The filter is not applied to the view.");
            bool had = map.TryGetValue(id, out T old);
            Document.Change(() => { if (had) map[id] = old; else map.Remove(id); });
            map[id] = value;
        }
    }

    public class View3D : View
    {
        internal View3D(Document document, string name) : base(document, "Views", name)
        {
            SunAndShadowSettings = new SunAndShadowSettings(document);
        }

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType t) || t.ViewFamily != ViewFamily.ThreeDimensional)
                throw new RevitArgumentException("The view family type is not a 3D view type.");
            int n = 1;
            while (document.Elements.OfType<View>().Any(v => v.Name == "3D View " + n)) n++;
            return document.Add(new View3D(document, "3D View " + n));
        }
    }

    public class ViewSchedule : View
    {
        internal ViewSchedule(Document document, string name) : base(document, "Schedules", name)
        {
        }
    }

    public class SharedParameterElement : Element
    {
        private readonly InternalDefinition definition;

        internal SharedParameterElement(Document document, InternalDefinition definition) : base(document, null, definition.Name)
        {
            this.definition = definition;
        }

        public Guid GuidValue => definition.Guid.Value;
        public InternalDefinition GetDefinition() => definition;

        public static SharedParameterElement Lookup(Document document, Guid guid) =>
            document.Elements.OfType<SharedParameterElement>().FirstOrDefault(p => p.GuidValue == guid);
    }

    public class SiteLocation
    {
        internal SiteLocation(double latitude, double longitude, double timeZone)
        {
            Latitude = latitude;
            Longitude = longitude;
            TimeZone = timeZone;
        }

        public double Latitude { get; }
        public double Longitude { get; }
        public double TimeZone { get; }
    }

    public class ProjectPosition
    {
        internal ProjectPosition(double angle)
        {
            Angle = angle;
        }

        public double Angle { get; }
    }

    public class ProjectLocation
    {
        private readonly double angle;

        internal ProjectLocation(double angle)
        {
            this.angle = angle;
        }

        /// <summary>
        /// The point is ignored and only the angle is set, while Revit's ProjectPosition also
        /// carries east-west, north-south and elevation for the given point.
        /// </summary>
        public ProjectPosition GetProjectPosition(XYZ point) => new ProjectPosition(angle);
    }

    public class CopyPasteOptions
    {
    }

    public static class ElementTransformUtils
    {
        // Copies schedules between documents (the only elements the stand-in copies)
        public static ICollection<ElementId> CopyElements(Document sourceDocument, ICollection<ElementId> elementsToCopy,
            Document destinationDocument, Transform transform, CopyPasteOptions options)
        {
            // Transform and options are ignored, and each copy takes only the source schedule's
            // name, so fields and settings are not carried over as they are in Revit.
            var copies = new List<ElementId>();
            foreach (ElementId id in elementsToCopy)
            {
                if (!(sourceDocument.GetElement(id) is ViewSchedule schedule))
                    throw new RevitArgumentException("The stand-in can only copy schedules (element " + id + ").");
                copies.Add(destinationDocument.Add(new ViewSchedule(destinationDocument, schedule.Name)).Id);
            }
            return copies;
        }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        internal Room(Document document) : base(document, "Rooms")
        {
        }
    }
}
