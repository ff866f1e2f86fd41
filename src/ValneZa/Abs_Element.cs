using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ValneZa
{
  /// <summary>A Revit element that PH Live Sync writes to the PHPP; the PH_* classes say how each kind fills the parameters.</summary>
  public abstract class Abs_Element
  {
    public Element RevitElement { get; }
    public int RevitElementId { get; }
    public string PHPPVersion { get; }

    /// <summary>The Revit category name, matched against PHParameter.Categories.</summary>
    public string Category => RevitElement.Category.Name;

    /// <summary>The add-in's own name for the element: default description, a space and the id in 6 digits ("Wall 123456").</summary>
    public string Key => $"{getDefaultDescription()} {RevitElementId:D6}";

    /// <summary>
    /// isValidRevitElement is called from this base constructor, so a subclass's override runs
    /// before the subclass's own constructor body and must not rely on its fields or on
    /// RevitElement, which is still unset.
    /// </summary>
    protected Abs_Element(Element element, string phppVersion)
    {
      if (!isValidRevitElement(element))
      {
        throw new ArgumentException($"Element {element.Id} ({element.Category?.Name}) is not valid for {GetType().Name}.");
      }
      RevitElement = element;
      // Stored as int so it can be compared directly and formatted with D6 in Key; D6 pads but
      // never cuts, so id 42 gives "000042" and id 1234567 keeps all seven digits.
      RevitElementId = Hdl_RvtDeprecation.IntFromElementId(element.Id);
      PHPPVersion = phppVersion;
    }

    protected abstract bool isValidRevitElement(Element element);
    protected abstract string getDefaultDescription();
    protected abstract string getUserDefinedDescription();
    protected abstract List<PHParameterEntry> populateParameterEntries(PHParameter parameter);

    /// <summary>The user's description, else the Key.</summary>
    public string GetDescription()
    {
      var description = getUserDefinedDescription();
      return string.IsNullOrEmpty(description) ? Key : description;
    }

    /// <summary>Adds this element's entries to the parameter, when the parameter applies to its category.</summary>
    public List<PHParameterEntry> PopulateParameterEntries(PHParameter parameter)
    {
      // The category must be in the parameter's list; otherwise the result is an empty list, never
      // null.
      if (!parameter.Categories.Contains(Category)) return new List<PHParameterEntry>();
      return populateParameterEntries(parameter);
    }

    /// <summary>The element's (or its type's) value of the parameter of the same name, as stored in Revit.</summary>
    protected PHParameterEntry lookupGenericParameterValue(PHParameter parameter, string key = null)
    {
      object value = null;
      var revitParameter = Hdl_Parameters.GetParameterByName(RevitElement, parameter.Name, out _);
      // value stays null when the parameter is missing or has no value, but an entry is still
      // added so the element keeps its row.
      if (revitParameter != null && revitParameter.HasValue)
      {
        switch (revitParameter.StorageType)
        {
          case StorageType.Double: value = revitParameter.AsDouble(); break;
          case StorageType.Integer: value = revitParameter.AsInteger(); break;
          case StorageType.String: value = revitParameter.AsString(); break;
          // Other storage types (such as ElementId) go in as their display text rather than as a
          // raw value.
          default: value = revitParameter.AsValueString(); break;
        }
      }
      // A caller-supplied key replaces Key as the entry's key; the element id is always the
      // element's own.
      return parameter.AddEntry(new PHParameterEntry(parameter, RevitElementId, key ?? Key, value));
    }

    protected PHParameterEntry getElementId(PHParameter parameter)
    {
      // The id goes in as text, not as a number.
      return parameter.AddEntry(new PHParameterEntry(parameter, RevitElementId, Key, RevitElementId.ToString()));
    }

    protected PHParameterEntry getEntryWithArbitraryValue(PHParameter parameter, int value, string key = null)
    {
      return parameter.AddEntry(new PHParameterEntry(parameter, RevitElementId, key ?? Key, value));
    }

    /// <summary>Marks the element as synced ("PHPP Sync" = Yes), for the elements synced as host or insert of a synced one.</summary>
    protected List<PHParameterEntry> updateSyncStatus(PHParameter parameter)
    {
      // 1 stands for Yes.
      return new List<PHParameterEntry> { parameter.AddEntry(new PHParameterEntry(parameter, RevitElementId, Key, 1)) };
    }
  }
}
