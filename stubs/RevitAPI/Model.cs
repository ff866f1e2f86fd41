// Stand-in for Revit documents and the application: a document is read from the JSON model file (metres, m², degrees).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB.Architecture;
using Newtonsoft.Json.Linq;
using RevitArgumentException = Autodesk.Revit.Exceptions.ArgumentException;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        private readonly Dictionary<long, Element> byId = new Dictionary<long, Element>();
        private readonly Dictionary<long, InternalDefinition> builtIns = new Dictionary<long, InternalDefinition>();
        private readonly Dictionary<string, ElementId> materials = new Dictionary<string, ElementId>();
        internal readonly HashSet<long> Reserved = new HashSet<long>();
        internal readonly List<Element> Elements = new List<Element>();
        internal readonly Dictionary<(long, int), ElementId> Paints = new Dictionary<(long, int), ElementId>();
        internal Transaction ActiveTransaction;
        internal bool Loading;
        private long nextId = 1000;

        internal Document(Autodesk.Revit.ApplicationServices.Application application)
        {
            Application = application;
            ParameterBindings = new BindingMap(this);
        }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        /// <summary>
        /// Always false in this stub; Revit reports true for a family document.
        /// </summary>
        public bool IsFamilyDocument => false;
        public bool IsModifiable => Loading || ActiveTransaction != null;
        public BindingMap ParameterBindings { get; }
        public Settings Settings { get; } = new Settings();
        public ProjectInfo ProjectInformation => Elements.OfType<ProjectInfo>().FirstOrDefault();
        public SiteLocation SiteLocation { get; internal set; }
        public ProjectLocation ActiveProjectLocation { get; internal set; }
        public View ActiveView { get; internal set; }

        public Element GetElement(ElementId id) => !(id is null) && byId.TryGetValue(id.Value, out Element e) ? e : null;
        public Element GetElement(Reference reference) => GetElement(reference?.ElementId);

        /// <summary>
        /// The body is empty in this stub, so nothing is recomputed; Revit updates the model's
        /// geometry and derived values when this is called.
        /// </summary>
        public void Regenerate()
        {
        }

        // Deletes the element and the openings it hosts; a shared parameter element takes its project parameter with it
        public ICollection<ElementId> Delete(ElementId elementId)
        {
            Element e = GetElement(elementId) ?? throw new RevitArgumentException("The element " + elementId + " does not exist.");
            var deleted = new List<ElementId>();
            foreach (FamilyInstance insert in Elements.OfType<FamilyInstance>().Where(i => i.Host == e).ToList())
                deleted.AddRange(Delete(insert.Id));
            if (e is SharedParameterElement p) ParameterBindings.Remove(p.GetDefinition());
            int index = Elements.IndexOf(e);
            Change(() =>
            {
                Elements.Insert(index, e);
                byId[e.Id.Value] = e;
            });
            Elements.RemoveAt(index);
            byId.Remove(e.Id.Value);
            deleted.Add(e.Id);
            return deleted;
        }

        public void Paint(ElementId elementId, Face face, ElementId materialId)
        {
            if (!(GetElement(materialId) is Material)) throw new RevitArgumentException("The material " + materialId + " does not exist.");
            setPaint(elementId, face, materialId);
        }

        public void RemovePaint(ElementId elementId, Face face) => setPaint(elementId, face, null);

        public bool IsPainted(ElementId elementId, Face face) => Paints.ContainsKey((elementId.Value, face.Id));

        // The model file was read whole when the document was opened: nothing of it stays open
        public bool Close(bool saveModified) => true;

        private void setPaint(ElementId elementId, Face face, ElementId materialId)
        {
            if (face?.Owner.Document != this || face.Owner.Id != elementId)
                throw new RevitArgumentException("The face does not belong to element " + elementId + ".");
            var key = (elementId.Value, face.Id);
            bool had = Paints.TryGetValue(key, out ElementId old);
            Change(() =>
            {
                if (had) Paints[key] = old;
                else Paints.Remove(key);
            });
            if (materialId == null) Paints.Remove(key);
            else Paints[key] = materialId;
        }

        // Loads the named type of the family that holds it in a model file; false if it is already loaded or not there
        public bool LoadFamilySymbol(string filename, string symbolName)
        {
            // The file is parsed as the JSON model format here, while Revit loads the symbol from
            // a family (.rfa) file.
            if (!File.Exists(filename)) throw new RevitArgumentException("The family file '" + filename + "' does not exist.");
            var reader = new ModelReader(this, filename);
            foreach (JObject family in ModelReader.Array(JObject.Parse(File.ReadAllText(filename)), "families"))
            {
                JToken type = ModelReader.Array(family, "types").FirstOrDefault(t => ModelReader.TypeName(t) == symbolName);
                if (type == null) continue;
                Family loaded = Elements.OfType<Family>().FirstOrDefault(f => f.Name == (string)family["name"]) ?? reader.AddFamily(family, false);
                if (Elements.OfType<FamilySymbol>().Any(s => s.Family == loaded && s.Name == symbolName)) return false;
                reader.AddType(loaded, family, type);
                return true;
            }
            return false;
        }

        // Records how to undo a change; changes need a started transaction
        internal void Change(Action undo)
        {
            if (Loading) return;
            if (ActiveTransaction == null) throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException();
            ActiveTransaction.Undo.Push(undo);
        }

        internal ElementId NewId()
        {
            while (byId.ContainsKey(nextId) || Reserved.Contains(nextId)) nextId++;
            return new ElementId(nextId++);
        }

        internal T Add<T>(T element, ElementId id = null) where T : Element
        {
            id = id ?? NewId();
            if (byId.ContainsKey(id.Value)) throw new RevitArgumentException("The element id " + id + " is already used.");
            Change(() =>
            {
                Elements.Remove(element);
                byId.Remove(id.Value);
            });
            element.Id = id;
            Elements.Add(element);
            byId[id.Value] = element;
            return element;
        }

        internal InternalDefinition BuiltIn(BuiltInParameter parameter, string name, ForgeTypeId spec)
        {
            if (!builtIns.TryGetValue((long)parameter, out InternalDefinition d))
                builtIns[(long)parameter] = d = new InternalDefinition(name, spec, new ElementId(parameter), true);
            return d;
        }

        internal InternalDefinition AddSharedParameter(string name, ForgeTypeId spec, Guid guid, ForgeTypeId group)
        {
            ElementId id = NewId();
            var definition = new InternalDefinition(name, spec, id, false, guid) { Group = group ?? new ForgeTypeId() };
            Add(new SharedParameterElement(this, definition), id);
            return definition;
        }

        internal ElementId MaterialFor(string category) =>
            materials.TryGetValue(category, out ElementId id) && GetElement(id) != null ? id : ElementId.InvalidElementId;

        // Default materials of the categories; generic models have none (their faces report no material, as by category in Revit)
        internal void AddDefaults()
        {
            Add(new ViewFamilyType(this, "3D View", ViewFamily.ThreeDimensional));
            Add(new ViewFamilyType(this, "Schedule", ViewFamily.Schedule));
            ActiveView = Add(new View3D(this, "{3D}"));
            Add(new FillPatternElement(this, "<Solid fill>"));
            foreach (var (category, name) in new[] { ("Walls", "Default Wall"), ("Floors", "Default Floor"), ("Roofs", "Default Roof"),
                ("Ceilings", "Default Ceiling"), ("Glass", "Glass") })
                materials[category] = Material.Create(this, name);
        }
    }

    // Reads the model file format into a document
    internal class ModelReader
    {
        private const double M = 0.3048;
        private readonly Document doc;
        private readonly string source;

        internal ModelReader(Document document, string path)
        {
            doc = document;
            source = path;
        }

        internal static IEnumerable<JToken> Array(JToken parent, string name) => parent[name] as JArray ?? new JArray();
        internal static string TypeName(JToken type) => type.Type == JTokenType.String ? (string)type : (string)type["name"];

        private Exception error(string message) => new InvalidDataException(source + ": " + message);

        internal static Document Open(Autodesk.Revit.ApplicationServices.Application app, string path)
        {
            if (!File.Exists(path)) throw new RevitArgumentException("The file '" + path + "' does not exist.");
            var doc = new Document(app) { Loading = true };
            new ModelReader(doc, path).read(JObject.Parse(File.ReadAllText(path)));
            doc.Loading = false;
            return doc;
        }

        private void read(JObject root)
        {
            JToken site = root["site"] ?? new JObject();
            double deg(string key) => ((double?)site[key] ?? 0) * Math.PI / 180;
            doc.SiteLocation = new SiteLocation(deg("latitude"), deg("longitude"), (double?)site["timeZone"] ?? 0);
            doc.ActiveProjectLocation = new ProjectLocation(deg("projectNorth"));
            List<JObject> elements = Array(root, "elements").Cast<JObject>().ToList();
            foreach (JObject e in elements.Where(e => e["id"] != null))
                if (!doc.Reserved.Add((long)e["id"])) throw error("the id " + e["id"] + " is used twice");
            doc.AddDefaults();

            foreach (JObject p in Array(root, "sharedParameters"))
            {
                string name = (string)p["name"];
                Guid guid = p["guid"] != null ? Guid.Parse((string)p["guid"]) : new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(name)));
                PropertyInfo group = typeof(GroupTypeId).GetProperty(((string)p["group"] ?? "").Replace(" ", ""), BindingFlags.Public | BindingFlags.Static);
                InternalDefinition definition = doc.AddSharedParameter(name, SpecTypeId.FromName((string)p["type"]), guid, (ForgeTypeId)group?.GetValue(null));
                var categories = new CategorySet();
                foreach (string c in Array(p, "categories")) categories.Insert(category(c));
                doc.ParameterBindings.Insert(definition, new InstanceBinding(categories));
            }
            foreach (JObject f in Array(root, "families")) AddFamily(f, true);

            // Levels first, then hosts, then what they host
            int rank(JObject e) => (string)e["category"] == "Levels" ? 0 : (string)e["category"] == "Windows" || (string)e["category"] == "Doors" ? 2 : 1;
            foreach (JObject e in elements.OrderBy(rank))
            {
                try
                {
                    addElement(e);
                }
                catch (Exception ex) when (!(ex is InvalidDataException))
                {
                    throw error("element " + e.ToString(Newtonsoft.Json.Formatting.None) + ": " + ex.Message);
                }
            }
            if (doc.ProjectInformation == null) doc.Add(new ProjectInfo(doc));
        }

        private Category category(string name) => doc.Settings.Categories.get_Item(name) ?? throw error("unknown category '" + name + "'");

        // A family with its type parameter and instance parameter declarations (and its types when asked)
        internal Family AddFamily(JObject f, bool withTypes)
        {
            string name = (string)f["name"];
            string cat = category((string)f["category"]).Name;
            if (doc.Elements.OfType<Family>().Any(x => x.Name == name)) throw error("the family '" + name + "' is declared twice");
            Family family = doc.Add(new Family(doc, cat, name));
            foreach (JProperty p in (f["parameters"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                declare(family.TypeDefinitions, p);
            foreach (JProperty p in (f["instanceParameters"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                family.Values[declare(family.Own, p)] = convert(p.Value, family.Own.Last(), p.Name);
            if (withTypes)
                foreach (JToken t in Array(f, "types")) AddType(family, f, t);
            return family;
        }

        // Plain values infer INTEGER / TEXT / NUMBER (true/false: YESNO); {"type": "LENGTH", "value": 1.5} names the type
        private InternalDefinition declare(List<InternalDefinition> definitions, JProperty p)
        {
            JToken v = p.Value;
            string type = v is JObject o ? (string)o["type"]
                : v.Type == JTokenType.Integer ? "INTEGER" : v.Type == JTokenType.String ? "TEXT" : v.Type == JTokenType.Boolean ? "YESNO" : "NUMBER";
            var definition = new InternalDefinition(p.Name, SpecTypeId.FromName(type), doc.NewId());
            definitions.Add(definition);
            return definition;
        }

        internal FamilySymbol AddType(Family family, JObject f, JToken t)
        {
            FamilySymbol symbol = doc.Add(new FamilySymbol(family, TypeName(t)));
            symbol.Own.Add(doc.BuiltIn(BuiltInParameter.SYMBOL_NAME_PARAM, "Type Name", SpecTypeId.String.Text));
            symbol.Values[symbol.Own[0]] = symbol.Name;
            builtIn(symbol, BuiltInParameter.ELEM_FAMILY_PARAM, "Family", null, family.Id);
            JToken own = t is JObject o ? o["parameters"] : null;
            foreach (JObject declared in new[] { f["parameters"], own }.OfType<JObject>())
            {
                foreach (JProperty p in declared.Properties().Where(p => family.TypeDefinitions.All(d => d.Name != p.Name)))
                    declare(family.TypeDefinitions, p);
                setParameters(symbol, declared);
            }
            return symbol;
        }

        private object convert(JToken v, InternalDefinition d, string name)
        {
            if (v is JObject o) v = o["value"];
            if (v == null || v.Type == JTokenType.Null) return null;
            switch (d.Storage)
            {
                case StorageType.String when v.Type == JTokenType.String:
                    return (string)v;
                case StorageType.Integer when v.Type == JTokenType.Integer || v.Type == JTokenType.Boolean:
                    return v.Type == JTokenType.Boolean ? ((bool)v ? 1 : 0) : (int)v;
                case StorageType.Double when v.Type == JTokenType.Integer || v.Type == JTokenType.Float:
                    ForgeTypeId unit = SpecTypeId.DisplayUnit(d.Spec);
                    return unit == null ? (double)v : UnitUtils.ConvertToInternalUnits((double)v, unit);
                default:
                    throw error("the value " + v.ToString(Newtonsoft.Json.Formatting.None) + " of '" + name + "' does not fit its type " + d.Storage);
            }
        }

        private void setParameters(Element e, JToken parameters)
        {
            foreach (JProperty p in (parameters as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                var d = (InternalDefinition)e.Parameters.FirstOrDefault(x => x.Definition.Name == p.Name)?.Definition
                    ?? throw error("the element " + e.Id + " (" + (e.Category?.Name ?? e.Name) + ") has no parameter '" + p.Name + "'");
                e.Values[d] = convert(p.Value, d, p.Name);
            }
        }

        private void builtIn(Element e, BuiltInParameter p, string name, ForgeTypeId spec, object value)
        {
            InternalDefinition d = doc.BuiltIn(p, name, spec);
            e.Own.Add(d);
            if (value != null) e.Values[d] = value;
        }

        private XYZ point(JToken j, double z) => new XYZ((double)j[0] / M, (double)j[1] / M, j.Count() > 2 ? (double)j[2] / M : z);
        private double length(JObject e, string key, double fallback = double.NaN) =>
            e[key] != null ? (double)e[key] / M : !double.IsNaN(fallback) ? fallback : throw error("'" + key + "' is missing");

        private Level level(JObject e) => e["level"] == null ? null
            : doc.GetElement(new ElementId((long)e["level"])) as Level ?? throw error("the level " + e["level"] + " does not exist");

        private FamilySymbol symbol(JObject e, string cat)
        {
            string familyName = (string)e["family"] ?? throw error("'family' is missing");
            string typeName = (string)e["type"] ?? throw error("'type' is missing");
            Family family = doc.Elements.OfType<Family>().FirstOrDefault(f => f.Name == familyName)
                ?? AddFamily(new JObject { ["name"] = familyName, ["category"] = cat }, false);
            if (family.FamilyCategory.Name != cat) throw error("the family '" + familyName + "' is not of category " + cat);
            return doc.Elements.OfType<FamilySymbol>().FirstOrDefault(s => s.Family == family && s.Name == typeName)
                ?? AddType(family, new JObject(), typeName);
        }

        // Width / Height of an opening are type parameters of its type
        private void typeLength(FamilySymbol type, string name, JToken metres)
        {
            InternalDefinition d = type.Family.TypeDefinitions.FirstOrDefault(x => x.Name == name);
            if (d == null) type.Family.TypeDefinitions.Add(d = new InternalDefinition(name, SpecTypeId.Length, doc.NewId()));
            if (metres == null) return;
            double value = (double)metres / M;
            if (type.Values.TryGetValue(d, out object old) && Math.Abs((double)old - value) > 1e-9)
                throw error("the type '" + type.Name + "' already has another " + name);
            type.Values[d] = value;
        }

        private void addElement(JObject e)
        {
            string cat = category((string)e["category"]).Name;
            ElementId id = e["id"] != null ? new ElementId((long)e["id"]) : null;
            string name = (string)e["name"];
            Level lvl = level(e);
            double z = lvl?.Elevation ?? 0;
            Element added;
            switch (cat)
            {
                case "Levels":
                    var newLevel = new Level(doc, name ?? "Level");
                    builtIn(newLevel, BuiltInParameter.LEVEL_ELEV, "Elevation", SpecTypeId.Length, length(e, "elevation", 0));
                    builtIn(newLevel, BuiltInParameter.DATUM_TEXT, "Name", SpecTypeId.String.Text, newLevel.Name);
                    added = doc.Add(newLevel, id);
                    break;
                case "Walls":
                    added = doc.Add(new Wall(doc, name ?? "Wall")
                    {
                        Start = point(e["start"], z), End = point(e["end"], z),
                        Height = length(e, "height"), Thickness = length(e, "thickness")
                    }, id);
                    break;
                case "Floors":
                case "Roofs":
                case "Ceilings":
                    HostObject slab = cat == "Floors" ? new Floor(doc, name ?? "Floor") : cat == "Roofs" ? (HostObject)new FootPrintRoof(doc, name ?? "Roof") : new Ceiling(doc, name ?? "Ceiling");
                    slab.Boundary = Array(e, "boundary").Select(p => point(p, 0)).ToList();
                    if (slab.Boundary.Count < 3) throw error("a boundary needs 3 points or more");
                    slab.Top = z + length(e, "offset", 0);
                    slab.Thickness = length(e, "thickness");
                    added = doc.Add(slab, id);
                    break;
                case "Windows":
                case "Doors":
                case "Generic Models":
                    FamilySymbol type = symbol(e, cat);
                    Element host = null;
                    if (cat != "Generic Models")
                    {
                        host = doc.GetElement(new ElementId((long?)e["host"] ?? -1)) as Wall ?? throw error("the host " + e["host"] + " is not a wall");
                        typeLength(type, "Width", e["width"]);
                        typeLength(type, "Height", e["height"]);
                    }
                    var instance = new FamilyInstance(type, host) { Position = length(e, "position", 0), Sill = length(e, "sill", 0) };
                    if (e["box"] != null)
                    {
                        instance.BoxMin = point(e["box"][0], z);
                        instance.BoxMax = point(e["box"][1], z);
                    }
                    builtIn(instance, BuiltInParameter.ELEM_FAMILY_PARAM, "Family", null, type.Family.Id);
                    builtIn(instance, BuiltInParameter.SYMBOL_NAME_PARAM, "Type Name", SpecTypeId.String.Text, type.Name);
                    foreach (InternalDefinition d in type.Family.Own) instance.Values[d] = type.Family.Values[d];
                    added = doc.Add(instance, id);
                    if (host != null && (instance.Width <= 0 || instance.Height <= 0)) throw error("the opening has no width or height");
                    break;
                case "Rooms":
                case "Areas":
                    SpatialElement space = cat == "Rooms" ? new Room(doc) : (SpatialElement)new Area(doc);
                    builtIn(space, BuiltInParameter.ROOM_NAME, "Name", SpecTypeId.String.Text, name ?? cat.TrimEnd('s'));
                    if (cat == "Rooms") builtIn(space, BuiltInParameter.ROOM_NUMBER, "Number", SpecTypeId.String.Text, (string)e["number"]);
                    builtIn(space, BuiltInParameter.ROOM_AREA, "Area", SpecTypeId.Area, ((double?)e["area"] ?? 0) / (M * M));
                    if (cat == "Rooms") builtIn(space, BuiltInParameter.ROOM_LEVEL_ID, "Level", null, lvl?.Id);
                    added = doc.Add(space, id);
                    break;
                case "Project Information":
                    added = doc.ProjectInformation == null ? doc.Add(new ProjectInfo(doc), id) : throw error("there is more than one Project Information");
                    break;
                case "Schedules":
                    added = doc.Add(new ViewSchedule(doc, name ?? throw error("a schedule needs a name")), id);
                    break;
                case "Materials":
                    added = doc.Add(new Material(doc, name ?? throw error("a material needs a name")), id);
                    break;
                default:
                    throw error("elements of category " + cat + " can't be written in the model file");
            }
            if (lvl != null && !(added is SpatialElement)) builtIn(added, BuiltInParameter.LEVEL_PARAM, "Level", null, lvl.Id);
            setParameters(added, e["parameters"]);
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;

    public class Application
    {
        public string SharedParametersFilename { get; set; } = "";
        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();
        public Document OpenDocumentFile(string fileName) => ModelReader.Open(this, fileName);

        public DefinitionFile OpenSharedParameterFile() =>
            string.IsNullOrEmpty(SharedParametersFilename) || !File.Exists(SharedParametersFilename) ? null : DefinitionFile.Read(SharedParametersFilename);
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public class Application
    {
        internal Application()
        {
        }

        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet categories) => new InstanceBinding(categories);
    }
}
