/*
 * Builds Revit view filters that colour building elements by PHPP parameters, and applies them to
 * views. Each GetFilter_ method finds a ParameterFilterElement by exact name, or creates it with a
 * fixed category list if none exists. It then pairs that element with freshly built rules and
 * display settings in a Filter value. Nothing reaches a view until the caller runs
 * Filter.ApplyToView, which overwrites the element's stored rules with a logical AND of the new
 * ones and sets graphic overrides. The radiation methods create and apply a graded set of bands in
 * one pass. Creating elements and changing view filters edits the document, so callers need an
 * open Revit transaction.
 */
using Autodesk.Revit.DB;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValneZa.AppFunctions
{
    public static class Hdl_ViewsFilter
    {
        /// <summary>
        /// Get all Parameter Filters in the project
        /// </summary>
        /// <param name="curDoc">The document to be queried</param>
        /// <returns>A List of Parameter Filters</returns>
        public static List<ParameterFilterElement> GetAllFilters(Document curDoc)
        {
            // Collects every ParameterFilterElement in the document on each call, with no caching,
            // so a filter created earlier in the same transaction is found by the next lookup.
            return new FilteredElementCollector(curDoc).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>().ToList();
        }

        /// <summary>
        /// Get a Filter in the doc by Name
        /// </summary>
        /// <param name="curDoc">The document to be queried</param>
        /// <param name="filterName">The name of the filter</param>
        /// <returns>A Parameter Filter element, or null</returns>
        public static ParameterFilterElement GetFilterByName(Document curDoc, string filterName)
        {
            // Matches the name exactly and case-sensitively and takes the first hit. Returns null
            // when no filter has that name, which is the signal every GetFilter_ method uses to
            // create the element.
            return GetAllFilters(curDoc).FirstOrDefault(f => f.Name == filterName);
        }

        /// <summary>
        /// Get the filter object for the Comfort Exemption Filter
        /// </summary>
        /// <param name="doc">The document to be queried</param>
        /// <param name="phppSyncId">The ElementId of the PHPP Category Parameter</param>
        /// <returns>A filter object with all required variables</returns>
        public static Filter GetFilter_Comfort(Document doc, ElementId phppSyncId)
        {
            // An existing element keeps whatever categories it already has; the door and window
            // list below is only used when the element is created.
            ParameterFilterElement filter = GetFilterByName(doc, "PHPP Comfort Exemption");

            Color color = new Color(255, 0, 255);

            // The rules are built before the existence check and are not written into the element
            // here. ApplyToView stores them, combined with AND, so an element must have the sync
            // parameter equal to 1 and the exemption parameter equal to 1.
            List<FilterRule> rules = new List<FilterRule>
            {
                ParameterFilterRuleFactory.CreateEqualsRule(phppSyncId, 1),
                ParameterFilterRuleFactory.CreateEqualsRule(Hdl_Parameters.GetSharedParameter(doc, "PHPP Comfort exemption").Id, 1)
            };

            if (filter == null)
            {
                // This and every other create call uses the same literal as the lookup above. If
                // the two strings differed, each call would try to create another element under
                // the lookup name.
                filter = ParameterFilterElement.Create(doc, "PHPP Comfort Exemption", new List<ElementId> { new ElementId(BuiltInCategory.OST_Doors), new ElementId(BuiltInCategory.OST_Windows) });
            }

            return new Filter(filter, rules, color);
        }

        /// <summary>
        /// Get the filter object for the EnerPHit Exemption Filter
        /// </summary>
        /// <param name="doc">The document to be queried</param>
        /// <param name="phppSyncId">The ElementId of the PHPP Category Parameter</param>
        /// <returns>A filter object with all required variables</returns>
        public static Filter GetFilter_EnerPHit(Document doc, ElementId phppSyncId)
        {
            ParameterFilterElement filter = GetFilterByName(doc, "PHPP EnerPHit Exemption");

            Color color = new Color(128, 0, 128);

            List<FilterRule> rules = new List<FilterRule>
            {
                ParameterFilterRuleFactory.CreateEqualsRule(phppSyncId, 1),
                ParameterFilterRuleFactory.CreateEqualsRule(Hdl_Parameters.GetSharedParameter(doc, "PHPP EnerPHit exemption").Id, 1)
            };

            if (filter == null)
            {
                filter = ParameterFilterElement.Create(doc, "PHPP EnerPHit Exemption", new List<ElementId>
                {
                    new ElementId(BuiltInCategory.OST_Walls), new ElementId(BuiltInCategory.OST_Floors), new ElementId(BuiltInCategory.OST_Roofs),
                    new ElementId(BuiltInCategory.OST_Ceilings), new ElementId(BuiltInCategory.OST_Doors), new ElementId(BuiltInCategory.OST_Windows)
                });
            }

            // Uses the Filter constructor defaults, so the result has transparency 0 and no
            // halftone.
            return new Filter(filter, rules, color);
        }

        /// <summary>
        /// Get the filter object for the rest of the project that is not synched
        /// </summary>
        /// <param name="doc">The document to be queried</param>
        /// <param name="phppSyncId">The ElementId of the PHPP Category Parameter</param>
        /// <returns>A filter object with all required variables</returns>
        public static Filter GetFilter_NonSynced(Document doc, ElementId phppSyncId, int transparency = 0, bool halfTone = true)
        {
            ParameterFilterElement filter = GetFilterByName(doc, "PHPP Non-Synched Items");

            Color color = new Color(255, 255, 255);

            // The NotEquals rule picks every element in these categories whose sync parameter is
            // anything other than 1. This is the complement of the Synced filter below.
            List<FilterRule> rules = new List<FilterRule> { ParameterFilterRuleFactory.CreateNotEqualsRule(phppSyncId, 1) };

            if (filter == null)
            {
                filter = ParameterFilterElement.Create(doc, "PHPP Non-Synched Items", new List<ElementId>
                {
                    new ElementId(BuiltInCategory.OST_Walls), new ElementId(BuiltInCategory.OST_Floors), new ElementId(BuiltInCategory.OST_Roofs),
                    new ElementId(BuiltInCategory.OST_Ceilings), new ElementId(BuiltInCategory.OST_Windows), new ElementId(BuiltInCategory.OST_Doors)
                });
            }

            return new Filter(filter, rules, color, transparency, halfTone);
        }

        /// <summary>
        /// Get the filter object for the synchornized building elements
        /// </summary>
        /// <param name="doc">The document to be queried</param>
        /// <param name="phppSyncId">The ElementId of the PHPP Category Parameter</param>
        /// <returns>A filter object with all required variables</returns>
        public static Filter GetFilter_Synced(Document doc, ElementId phppSyncId)
        {
            ParameterFilterElement filter = GetFilterByName(doc, "PHPP Synced Building Elements");

            Color color = new Color(0, 103, 176);
            // Passed to SetSurfaceTransparency in ApplyToView as the surface transparency value.
            int transparency = 10;

            List<FilterRule> rules = new List<FilterRule> { ParameterFilterRuleFactory.CreateEqualsRule(phppSyncId, 1) };

            if (filter == null)
            {
                filter = ParameterFilterElement.Create(doc, "PHPP Synced Building Elements", new List<ElementId>
                {
                    new ElementId(BuiltInCategory.OST_Walls), new ElementId(BuiltInCategory.OST_Floors), new ElementId(BuiltInCategory.OST_Roofs),
                    new ElementId(BuiltInCategory.OST_Ceilings), new ElementId(BuiltInCategory.OST_Windows), new ElementId(BuiltInCategory.OST_Doors)
                });
            }

            return new Filter(filter, rules, color, transparency);
        }

        /// <summary>
        /// Get the filter object for the Synced doors with U-Values
        /// </summary>
        /// <param name="doc">The document to be queried</param>
        /// <param name="phppSyncId">The ElementId of the PHPP Category Parameter</param>
        /// <returns>A filter object with all required variables</returns>
        public static Filter GetFilter_DoorUValue(Document doc, ElementId phppSyncId)
        {
            ParameterFilterElement filter = GetFilterByName(doc, "PHPP Synced Doors with U Values");

            Color color = new Color(68, 178, 76);

            List<FilterRule> rules = new List<FilterRule>
            {
                ParameterFilterRuleFactory.CreateEqualsRule(phppSyncId, 1),
                ParameterFilterRuleFactory.CreateGreaterRule(Hdl_Parameters.GetSharedParameter(doc, "PHPP U-Value").Id, 0.0, 0.0)
            };

            if (filter == null)
            {
                filter = ParameterFilterElement.Create(doc, "PHPP Synced Doors with U Values", new List<ElementId>
                {
                    new ElementId(BuiltInCategory.OST_Doors)
                });
            }

            return new Filter(filter, rules, color);
        }

        /// <summary>
        /// Get the filter object for the synchornized updoow and window elements
        /// </summary>
        /// <param name="doc">The document to be queried</param>
        /// <param name="phppSyncId">The ElementId of the PHPP Category Parameter</param>
        /// <returns>A filter object with all required variables</returns>
        public static Filter GetFilter_SyncedDoorsWindows(Document doc, ElementId phppSyncId)
        {
            ParameterFilterElement filter = GetFilterByName(doc, "PHPP Synced Windows & Doors");

            Color color = new Color(34, 167, 240);
            // Same transparency as the Synced filter, but this filter is limited to windows and
            // doors and uses a different colour.
            int transparency = 10;

            List<FilterRule> rules = new List<FilterRule>
            {
                ParameterFilterRuleFactory.CreateEqualsRule(phppSyncId, 1)
            };

            if (filter == null)
            {
                filter = ParameterFilterElement.Create(doc, "PHPP Synced Windows & Doors", new List<ElementId>
                {
                    new ElementId(BuiltInCategory.OST_Windows), new ElementId(BuiltInCategory.OST_Doors)
                });
            }

            return new Filter(filter, rules, color, transparency);
        }

        /// <summary>
        /// Get the filter for building elements with other faces added
        /// </summary>
        public static Filter GetFilter_ElementHasFaceAreaAdded(Document doc)
        {
            ParameterFilterElement filter = GetFilterByName(doc, "Building Element Has Other Face Area/s Added");

            Color color = new Color(0, 255, 0);

            // Unlike the sync-based filters, this one has no sync-parameter rule. Any wall, floor,
            // roof or ceiling with an added face area above 0.0 matches, whether or not it is
            // synced.
            List<FilterRule> rules = new List<FilterRule>
            {
                ParameterFilterRuleFactory.CreateGreaterRule(Hdl_Parameters.GetSharedParameter(doc, "PHPP Total Area of Additional Element Faces to be Added").Id, 0.0, 0.0)
            };

            if (filter == null)
            {
                filter = ParameterFilterElement.Create(doc, "Building Element Has Other Face Area/s Added", new List<ElementId>
                {
                    new ElementId(BuiltInCategory.OST_Walls), new ElementId(BuiltInCategory.OST_Floors), new ElementId(BuiltInCategory.OST_Roofs),
                    new ElementId(BuiltInCategory.OST_Ceilings)
                });
            }

            return new Filter(filter, rules, color);
        }

        public static Filter GetFilter_ElementHasFaceAreaSubtracted(Document doc)
        {
            // Mirror of the Added filter: same categories and comparison, but it uses the
            // Subtracted total and red.
            ParameterFilterElement filter = GetFilterByName(doc, "Building Element Has Other Face Area/s Subtracted");

            Color color = new Color(255, 0, 0);

            List<FilterRule> rules = new List<FilterRule>
            {
                ParameterFilterRuleFactory.CreateGreaterRule(Hdl_Parameters.GetSharedParameter(doc, "PHPP Total Area of Additional Element Faces to be Subtracted").Id, 0.0, 0.0)
            };

            if (filter == null)
            {
                filter = ParameterFilterElement.Create(doc, "Building Element Has Other Face Area/s Subtracted", new List<ElementId>
                {
                    new ElementId(BuiltInCategory.OST_Walls), new ElementId(BuiltInCategory.OST_Floors), new ElementId(BuiltInCategory.OST_Roofs),
                    new ElementId(BuiltInCategory.OST_Ceilings)
                });
            }

            return new Filter(filter, rules, color);
        }

        public static Filter GetFilter_ElementHasFaceAreaAddedAndSubtracted(Document doc)
        {
            ParameterFilterElement filter = GetFilterByName(doc, "Building Element Has Other Face Area/s both Added and Subtracted");

            Color color = new Color(255, 95, 21);

            // Both Greater rules are ANDed in ApplyToView, so only elements with added and
            // subtracted totals both above 0.0 match. Such elements also match the two
            // single-sided filters, so how they show depends on filter order in the view.
            List<FilterRule> rules = new List<FilterRule>
            {
                ParameterFilterRuleFactory.CreateGreaterRule(Hdl_Parameters.GetSharedParameter(doc, "PHPP Total Area of Additional Element Faces to be Added").Id, 0.0, 0.0),
                ParameterFilterRuleFactory.CreateGreaterRule(Hdl_Parameters.GetSharedParameter(doc, "PHPP Total Area of Additional Element Faces to be Subtracted").Id, 0.0, 0.0),
            };

            if (filter == null)
            {
                filter = ParameterFilterElement.Create(doc, "Building Element Has Other Face Area/s both Added and Subtracted", new List<ElementId>
                {
                    new ElementId(BuiltInCategory.OST_Walls), new ElementId(BuiltInCategory.OST_Floors), new ElementId(BuiltInCategory.OST_Roofs),
                    new ElementId(BuiltInCategory.OST_Ceilings)
                });
            }

            return new Filter(filter, rules, color);
        }

        /// <summary>
        /// Construct a Filter on Thermal Bridges of a certain type
        /// </summary>
        /// <param name="doc">The document to be queried</param>
        /// <param name="filterName">The name of the filter to be created</param>
        /// <param name="typeName">The thermal bridge type name</param>
        /// <param name="color">The colour of elements of this filter</param>
        /// <returns>A filter object with all required variables such that it can be applied to a view</returns>
        public static Filter GetFilter_TB(Document doc, string filterName, string typeName, Color color)
        {
            ParameterFilterElement filter = GetFilterByName(doc, filterName);

            // Starts empty and stays empty if the parameter ids below cannot be found. ApplyToView
            // then returns early, so the filter element may exist in the document but never reach
            // a view.
            List<FilterRule> rules = new List<FilterRule>();

            if (filter == null)
            {
                // Thermal bridge filters only cover the Generic Model category, matching the
                // collector below.
                filter = ParameterFilterElement.Create(doc, filterName, new List<ElementId> { new ElementId(BuiltInCategory.OST_GenericModel) });
            }

            // Built-in parameter ids are read from a real element rather than fixed, so at least
            // one Generic Model element must exist in the document.
            ElementId familyNameParamId = null;
            ElementId typeNameParamId = null;
            // Takes the first element in the Generic Model category, of any family. It only serves
            // as a source for the family-name and type-name parameter ids, not as a thermal bridge
            // itself.
            var el = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_GenericModel).FirstOrDefault();
            if (el != null)
            {
                familyNameParamId = el.get_Parameter(BuiltInParameter.ELEM_FAMILY_PARAM).Id;
                typeNameParamId = el.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM).Id;
            }

            // Reached when the document has no Generic Model element. Both ids stay null, so the
            // problem is logged and a warning is shown instead of an exception being thrown.
            if (familyNameParamId == null || typeNameParamId == null)
            {
                Log.Error("Failed to create filter rules for {FilterName}", filterName);
                Hdl_Notifications.ShowWarning($"Could not create all filter rules for the '{filterName}' view filter.", false);
            }
            else
            {
                // Contains rules are substring matches. A family name that merely includes the
                // thermal bridge family name passes, and likewise any type name containing
                // typeName, so "TB1" would also match "TB10".
                rules.Add(ParameterFilterRuleFactory.CreateContainsRule(familyNameParamId, Hdl_FilesIO.ThermalBridgeFamilyName));
                rules.Add(ParameterFilterRuleFactory.CreateContainsRule(typeNameParamId, typeName));
            }

            return new Filter(filter, rules, color);
        }

        public static void CreateApply_RadiationFilter(View vw, ElementId id, string filterName)
        {
            // Applies 29 bands in steps of 10, each with its own filter element and colour. The
            // ends are open below -30 and at 240 and above, and the colours run from magenta
            // through blue, cyan, green and yellow to red. filterName is passed both as the
            // display prefix and as the shared parameter name to read, so it must match that
            // parameter's name.
            apply_RadiationFilter(vw, id, filterName, null, -30, new Color(255, 1, 255));
            apply_RadiationFilter(vw, id, filterName, -30, -20, new Color(234, 1, 255));
            apply_RadiationFilter(vw, id, filterName, -20, -10, new Color(204, 1, 255));
            apply_RadiationFilter(vw, id, filterName, -10, 0, new Color(138, 1, 255));
            apply_RadiationFilter(vw, id, filterName, 0, 10, new Color(1, 1, 255));
            apply_RadiationFilter(vw, id, filterName, 10, 20, new Color(1, 38, 255));
            apply_RadiationFilter(vw, id, filterName, 20, 30, new Color(1, 76, 255));
            apply_RadiationFilter(vw, id, filterName, 30, 40, new Color(1, 108, 255));
            apply_RadiationFilter(vw, id, filterName, 40, 50, new Color(1, 130, 255));
            apply_RadiationFilter(vw, id, filterName, 50, 60, new Color(1, 153, 255));
            apply_RadiationFilter(vw, id, filterName, 60, 70, new Color(1, 172, 255));
            apply_RadiationFilter(vw, id, filterName, 70, 80, new Color(1, 191, 255));
            apply_RadiationFilter(vw, id, filterName, 80, 90, new Color(1, 210, 255));
            apply_RadiationFilter(vw, id, filterName, 90, 100, new Color(1, 227, 255));
            apply_RadiationFilter(vw, id, filterName, 100, 110, new Color(1, 244, 255));
            apply_RadiationFilter(vw, id, filterName, 110, 120, new Color(1, 255, 223));
            apply_RadiationFilter(vw, id, filterName, 120, 130, new Color(1, 255, 128));
            apply_RadiationFilter(vw, id, filterName, 130, 140, new Color(1, 255, 33));
            apply_RadiationFilter(vw, id, filterName, 140, 150, new Color(65, 255, 1));
            apply_RadiationFilter(vw, id, filterName, 150, 160, new Color(159, 255, 1));
            apply_RadiationFilter(vw, id, filterName, 160, 170, new Color(255, 255, 1));
            apply_RadiationFilter(vw, id, filterName, 170, 180, new Color(255, 234, 1));
            apply_RadiationFilter(vw, id, filterName, 180, 190, new Color(255, 215, 2));
            apply_RadiationFilter(vw, id, filterName, 190, 200, new Color(255, 190, 1));
            apply_RadiationFilter(vw, id, filterName, 200, 210, new Color(255, 161, 2));
            apply_RadiationFilter(vw, id, filterName, 210, 220, new Color(255, 130, 1));
            apply_RadiationFilter(vw, id, filterName, 220, 230, new Color(255, 91, 1));
            apply_RadiationFilter(vw, id, filterName, 230, 240, new Color(255, 46, 1));
            // The open upper band has a min but no max, giving a name such as "<Title> 240+ kWh/a"
            // and only a greater-or-equal bound.
            apply_RadiationFilter(vw, id, filterName, 240, null, new Color(255, 1, 1));
        }

        /// <summary>
        /// Creates or reuses one band's filter element, builds its rules and applies it to the view
        /// at once. Unlike the GetFilter_ methods, it hands nothing back to the caller.
        /// </summary>
        private static void apply_RadiationFilter(View view, ElementId phppSyncId, string name, double? min, double? max, Color color)
        {
            // Only the filter's display name is title-cased. The untouched name is still used
            // below to look up the shared parameter.
            string niceName = Hdl_Conversions.StringToTitlecase(name);
            string filterName = "";

            if (min.HasValue && max.HasValue)
            {
                // For example, min -30 and max -20 give "<Title> -30 to -20 kWh/a". The name holds
                // the band limits, so each band is a separate element that is reused on later
                // runs.
                filterName = $"{niceName} {min} to {max} kWh/a";
            }
            else if (min.HasValue)
            {
                filterName = $"{niceName} {min}+ kWh/a";
            }
            else if (max.HasValue)
            {
                // Used by the lowest band: min null and max -30 give "<Title> less than -30
                // kWh/a".
                filterName = $"{niceName} less than {max} kWh/a";
            }

            ParameterFilterElement filter = GetFilterByName(view.Document, filterName);

            if (filter == null)
            {
                filter = ParameterFilterElement.Create(view.Document, filterName, new List<ElementId>
                {
                    new ElementId(BuiltInCategory.OST_Walls), new ElementId(BuiltInCategory.OST_Floors), new ElementId(BuiltInCategory.OST_Roofs),
                    new ElementId(BuiltInCategory.OST_Ceilings), new ElementId(BuiltInCategory.OST_Windows), new ElementId(BuiltInCategory.OST_Doors)
                });
            }

            // The radiation parameter is looked up once per band. Both the lower and upper rules
            // below point at this id.
            ElementId radId = Hdl_Parameters.GetSharedParameter(view.Document, name).Id;

            List<FilterRule> rules = new List<FilterRule>
            {
                ParameterFilterRuleFactory.CreateEqualsRule(phppSyncId, 1)
            };

            if (min.HasValue)
            {
                // The lower bound is inclusive and the upper bound below is exclusive, so adjacent
                // bands never overlap. A value of exactly 10 falls into "10 to 20", not "0 to 10".
                rules.Add(ParameterFilterRuleFactory.CreateGreaterOrEqualRule(radId, min.Value, 0.0));
            }
            else
            {
                // With no lower bound, a rule of greater than double.MinValue is added, which any
                // numeric value passes. The band then still has a rule on the radiation parameter
                // besides the sync rule.
                rules.Add(ParameterFilterRuleFactory.CreateGreaterRule(radId, double.MinValue, 0.0));
            }

            if (max.HasValue)
            {
                rules.Add(ParameterFilterRuleFactory.CreateLessRule(radId, max.Value, 0.0));
            }

            // Every band uses the Filter defaults of transparency 0 and no halftone. The bands
            // differ only in colour and rule bounds.
            Filter ft = new Filter(filter, rules, color);

            ft.ApplyToView(view);
        }

        /// <summary>
        /// Mutable struct with public fields. Copies share the same ParameterFilterElement and the
        /// same rule list, so changing Rules through one copy affects the others.
        /// </summary>
        public struct Filter
        {
            /// <summary>
            /// The document element that ApplyToView writes the rules into and then adds to the
            /// view.
            /// </summary>
            public ParameterFilterElement ElementFilter;
            /// <summary>
            /// Combined with AND when applied. An empty list makes ApplyToView do nothing.
            /// </summary>
            public List<FilterRule> Rules;
            public Color Color;
            public int Transparency;
            /// <summary>
            /// Turns on halftone in the override. Only GetFilter_NonSynced sets it to true by
            /// default.
            /// </summary>
            public bool HalfTone;

            public Filter(ParameterFilterElement filter, List<FilterRule> rules, Color color, int transparency = 0, bool halfTone = false)
            {
                ElementFilter = filter;
                Rules = rules;
                Color = color;
                Transparency = transparency;
                HalfTone = halfTone;
            }

            public void ApplyToView(View view)
            {
                // a filter without rules (see GetFilter_TB) is left out of the view
                if (Rules.Count == 0) return;

                // A new settings object is built on every call, so any overrides already set for
                // this filter in the view are replaced, not merged.
                OverrideGraphicSettings gSettings = new OverrideGraphicSettings();

                gSettings.SetHalftone(HalfTone);
                gSettings.SetSurfaceTransparency(Transparency);

                FillPatternElement fillPattern = null;
                // First throws when no solid-fill pattern exists. The catch turns that into a
                // logged warning, and the override is then applied without a pattern id, leaving
                // only colour, transparency and halftone.
                try
                {
                    fillPattern = new FilteredElementCollector(view.Document)
                                                        .OfClass(typeof(FillPatternElement))
                                                        .Cast<FillPatternElement>()
                                                        .First(a => a.GetFillPattern().IsSolidFill);
                }
                catch (Exception e)
                {
                    Log.Warning(e, "Could not retrieve the solid fill pattern for a view filter.");
                }

                List<ElementFilter> filters = new List<ElementFilter>();
                Rules.ForEach(r => filters.Add(new ElementParameterFilter(r)));
                // Replaces any rules the element already held with the current ones. Every view
                // that uses this element sees the new rules, not just the view passed in.
                ElementFilter.SetElementFilter(new LogicalAndFilter(filters));

                // Color is a Revit class, so it can be null; in that case no surface colour is
                // set. All callers shown pass a colour.
                if (Color != null)
                {
                    gSettings.SetSurfaceForegroundPatternColor(Color);
                }

                // A colour without a solid fill pattern may not show on surfaces, which is why the
                // pattern lookup comes first.
                if (fillPattern != null)
                {
                    gSettings.SetSurfaceForegroundPatternId(fillPattern.Id);
                }

                // The filter is added first, because visibility and overrides are set on a filter
                // that is already part of the view.
                view.AddFilter(ElementFilter.Id);
                view.SetFilterVisibility(ElementFilter.Id, true);
                view.SetFilterOverrides(ElementFilter.Id, gSettings);
            }
        }
    }
}
