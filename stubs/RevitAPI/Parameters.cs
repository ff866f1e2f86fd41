// Stand-in for Revit parameters: definitions, values (stored per element), shared parameter files, project parameter bindings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RevitInvalidOperationException = Autodesk.Revit.Exceptions.InvalidOperationException;

namespace Autodesk.Revit.DB
{
    public abstract class Definition
    {
        internal ForgeTypeId Spec, Group = new ForgeTypeId();

        public string Name { get; internal set; }
        public ForgeTypeId GetDataType() => Spec ?? new ForgeTypeId();
        public ForgeTypeId GetGroupTypeId() => Group;
    }

    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition()
        {
        }

        public Guid GUID { get; internal set; }
    }

    // Every parameter an element has: built-in, family, or project (shared: with a Guid, Id = its SharedParameterElement)
    public class InternalDefinition : Definition
    {
        internal readonly Guid? Guid;
        internal readonly bool ReadOnly;
        internal readonly StorageType Storage;

        internal InternalDefinition(string name, ForgeTypeId spec, ElementId id, bool readOnly = false, Guid? guid = null)
        {
            Name = name;
            Spec = spec;
            Id = id;
            ReadOnly = readOnly;
            Guid = guid;
            Storage = spec == null ? StorageType.ElementId : spec == SpecTypeId.String.Text ? StorageType.String
                : spec == SpecTypeId.Boolean.YesNo || spec == SpecTypeId.Int.Integer ? StorageType.Integer : StorageType.Double;
        }

        public ElementId Id { get; }
    }

    public class Parameter
    {
        private readonly InternalDefinition def;

        internal Parameter(Element element, InternalDefinition definition)
        {
            Element = element;
            def = definition;
        }

        internal Element Element { get; }
        public Definition Definition => def;
        public ElementId Id => def.Id;
        public StorageType StorageType => def.Storage;
        public bool IsReadOnly => def.ReadOnly;
        private object value => Element.Values.TryGetValue(def, out object v) ? v : null;
        public bool HasValue => value != null && !(value is string s && s.Length == 0);

        public string AsString() => value as string;
        public int AsInteger() => value is int i ? i : 0;
        public double AsDouble() => value is double d ? d : 0;

        // In display units: m, m², m³, degrees; Yes/No; an element id as the element's name
        public string AsValueString()
        {
            // Each spec has one fixed display unit here, and the result is formatted with up to
            // three decimals in invariant culture; Revit formats the value with the document's
            // unit settings.
            if (!HasValue) return null;
            switch (value)
            {
                case ElementId id: return Element.Document.GetElement(id)?.Name ?? "";
                case int i: return def.Spec == SpecTypeId.Boolean.YesNo ? (i == 1 ? "Yes" : "No") : i.ToString(CultureInfo.InvariantCulture);
                case double d:
                    ForgeTypeId unit = SpecTypeId.DisplayUnit(def.Spec);
                    return unit == null ? d.ToString(CultureInfo.InvariantCulture)
                        : UnitUtils.ConvertFromInternalUnits(d, unit).ToString("0.###", CultureInfo.InvariantCulture);
                default: return (string)value;
            }
        }

        public bool Set(string value) => store(StorageType.String, value);
        public bool Set(int value) => store(StorageType.Integer, value);
        public bool Set(double value) => store(StorageType.Double, value);
        public bool Set(ElementId value) => store(StorageType.ElementId, value);

        public bool SetValueString(string valueString)
        {
            switch (def.Storage)
            {
                case StorageType.String:
                    return Set(valueString);
                case StorageType.Integer:
                    if (def.Spec == SpecTypeId.Boolean.YesNo && (valueString == "Yes" || valueString == "No")) return Set(valueString == "Yes" ? 1 : 0);
                    return int.TryParse(valueString, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? Set(i) : store(def.Storage, null);
                case StorageType.Double:
                    ForgeTypeId unit = SpecTypeId.DisplayUnit(def.Spec);
                    return double.TryParse(valueString, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)
                        ? Set(unit == null ? d : UnitUtils.ConvertToInternalUnits(d, unit)) : store(def.Storage, null);
                default:
                    return store(StorageType.None, null);
            }
        }

        private bool store(StorageType type, object newValue)
        {
            Document doc = Element.Document;
            if (!doc.IsModifiable) throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException();
            if (def.ReadOnly || type != def.Storage || newValue == null) return false;
            if (def.Spec == SpecTypeId.Boolean.YesNo && !(newValue is int b && (b == 0 || b == 1))) return false;
            bool had = Element.Values.TryGetValue(def, out object old);
            doc.Change(() => { if (had) Element.Values[def] = old; else Element.Values.Remove(def); });
            Element.Values[def] = newValue;
            return true;
        }
    }

    public class Definitions : IEnumerable<Definition>
    {
        internal readonly List<Definition> List = new List<Definition>();
        public IEnumerator<Definition> GetEnumerator() => List.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public Definitions Definitions { get; } = new Definitions();
    }

    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        internal readonly List<DefinitionGroup> List = new List<DefinitionGroup>();
        public IEnumerator<DefinitionGroup> GetEnumerator() => List.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // Revit's shared parameter text file: tab separated *META/META, *GROUP/GROUP, *PARAM/PARAM rows, # comments
    public class DefinitionFile
    {
        private DefinitionFile()
        {
        }

        public string Filename { get; private set; }
        public DefinitionGroups Groups { get; } = new DefinitionGroups();

        internal static DefinitionFile Read(string path)
        {
            var file = new DefinitionFile { Filename = path };
            var groupIds = new Dictionary<string, DefinitionGroup>();
            var columns = new Dictionary<string, string[]>
            {
                { "GROUP", new[] { "*GROUP", "ID", "NAME" } },
                { "PARAM", new[] { "*PARAM", "GUID", "NAME", "DATATYPE", "DATACATEGORY", "GROUP", "VISIBLE", "DESCRIPTION", "USERMODIFIABLE", "HIDEWHENNOVALUE" } }
            };
            int lineNumber = 0;
            foreach (string line in File.ReadAllLines(path))
            {
                lineNumber++;
                string[] f = line.TrimEnd('\r').Split('\t');
                string field(string kind, string column)
                {
                    int i = Array.IndexOf(columns[kind], column);
                    return i > 0 && i < f.Length ? f[i] : "";
                }
                try
                {
                    if (line.StartsWith("#") || line.Trim().Length == 0 || f[0] == "*META" || f[0] == "META") continue;
                    if (f[0].StartsWith("*") && columns.ContainsKey(f[0].Substring(1))) columns[f[0].Substring(1)] = f;
                    else if (f[0] == "GROUP")
                    {
                        var group = new DefinitionGroup(field("GROUP", "NAME"));
                        groupIds[field("GROUP", "ID")] = group;
                        file.Groups.List.Add(group);
                    }
                    else if (f[0] == "PARAM")
                    {
                        DefinitionGroup group = groupIds[field("PARAM", "GROUP")];
                        group.Definitions.List.Add(new ExternalDefinition
                        {
                            Name = field("PARAM", "NAME"),
                            GUID = Guid.Parse(field("PARAM", "GUID")),
                            Spec = SpecTypeId.FromName(field("PARAM", "DATATYPE"))
                        });
                    }
                    else throw new FormatException("unknown row '" + f[0] + "'");
                }
                catch (Exception e)
                {
                    throw new RevitInvalidOperationException("Invalid shared parameter file " + path + " line " + lineNumber + ": " + e.Message);
                }
            }
            return file;
        }
    }

    public abstract class Binding
    {
    }

    public abstract class ElementBinding : Binding
    {
        internal ElementBinding(CategorySet categories)
        {
            Categories = categories;
        }

        public CategorySet Categories { get; set; }
    }

    public class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categorySet) : base(categorySet)
        {
        }
    }

    public class DefinitionBindingMapIterator
    {
        private readonly List<(InternalDefinition Definition, ElementBinding Binding)> entries;
        private int position = -1;

        internal DefinitionBindingMapIterator(List<(InternalDefinition, ElementBinding)> entries)
        {
            this.entries = entries;
        }

        public bool MoveNext() => ++position < entries.Count;
        public void Reset() => position = -1;
        public Definition Key => entries[position].Definition;
        public object Current => entries[position].Binding;
    }

    // The document's project parameters: inserting a shared definition creates (or reuses) its SharedParameterElement
    public class BindingMap
    {
        private readonly Document doc;
        private readonly List<(InternalDefinition Definition, ElementBinding Binding)> entries = new List<(InternalDefinition, ElementBinding)>();

        internal BindingMap(Document document)
        {
            doc = document;
        }

        internal IEnumerable<InternalDefinition> BoundTo(Category category) =>
            entries.Where(e => category != null && e.Binding is InstanceBinding && e.Binding.Categories.Contains(category)).Select(e => e.Definition);

        private int find(Definition key) => entries.FindIndex(e => e.Definition == key
            || key is ExternalDefinition x && (e.Definition.Guid == x.GUID || e.Definition.Name == x.Name));

        public bool Contains(Definition key) => find(key) >= 0;
        public Binding this[Definition key] => find(key) is int i && i >= 0 ? entries[i].Binding : null;
        public bool Insert(Definition key, Binding item) => Insert(key, item, new ForgeTypeId());

        public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            if (!doc.IsModifiable) throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException();
            if (!(item is ElementBinding binding) || key == null || Contains(key)) return false;
            InternalDefinition definition = key as InternalDefinition;
            if (key is ExternalDefinition external)
                definition = SharedParameterElement.Lookup(doc, external.GUID)?.GetDefinition() ?? doc.AddSharedParameter(external.Name, external.Spec, external.GUID, groupTypeId);
            doc.Change(() => entries.RemoveAll(e => e.Definition == definition));
            entries.Add((definition, binding));
            return true;
        }

        public bool Remove(Definition key)
        {
            int i = find(key);
            if (i < 0) return false;
            var entry = entries[i];
            doc.Change(() => entries.Insert(i, entry));
            entries.RemoveAt(i);
            return true;
        }

        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(entries.ToList());
    }
}
