// Stand-in for Revit element collectors, element filters, parameter filter rules and view filter elements.
using System;
using System.Collections.Generic;
using System.Linq;
using RevitArgumentException = Autodesk.Revit.Exceptions.ArgumentException;

namespace Autodesk.Revit.DB
{
    // Each Of/Where call narrows this collector (and returns it)
    public class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document doc;
        private IEnumerable<Element> source;
        private readonly List<Func<Element, bool>> tests = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document)
        {
            doc = document;
            source = document.Elements;
        }

        /// <summary>
        /// Ids with no element are dropped, and an empty id set gives an empty collector here;
        /// Revit rejects an empty id set with an ArgumentException.
        /// </summary>
        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
        {
            doc = document;
            source = elementIds.Select(document.GetElement).Where(e => e != null).ToList();
        }

        private FilteredElementCollector where(Func<Element, bool> test)
        {
            tests.Add(test);
            return this;
        }

        public FilteredElementCollector OfClass(Type type) => where(type.IsInstanceOfType);
        public FilteredElementCollector OfCategory(BuiltInCategory category) => where(e => e.Category?.BuiltInCategory == category);
        public FilteredElementCollector WhereElementIsNotElementType() => where(e => !(e is ElementType));
        public FilteredElementCollector WherePasses(ElementFilter filter) => where(filter.PassesFilter);

        public FilteredElementCollector UnionWith(FilteredElementCollector other)
        {
            var union = new HashSet<Element>(this.Concat(other));
            source = doc.Elements.Where(union.Contains).ToList();
            tests.Clear();
            return this;
        }

        public IList<Element> ToElements() => this.ToList();
        public ICollection<ElementId> ToElementIds() => this.Select(e => e.Id).ToList();
        public Element FirstElement() => this.FirstOrDefault();
        /// <summary>
        /// Enumerating with no filter applied yields every element of the source in this stub,
        /// whereas Revit throws when a collector with no filter is iterated.
        /// </summary>
        public IEnumerator<Element> GetEnumerator() => source.Where(e => tests.All(t => t(e))).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class ElementFilter
    {
        private readonly bool inverted;

        internal ElementFilter(bool inverted)
        {
            this.inverted = inverted;
        }

        // null: the filter does not apply to the element (it fails inverted or not)
        internal abstract bool? Test(Element element);
        public bool PassesFilter(Element element) => element != null && Test(element) is bool b && b != inverted;
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly long category;

        public ElementCategoryFilter(BuiltInCategory category, bool inverted = false) : base(inverted)
        {
            this.category = (long)category;
        }

        internal override bool? Test(Element element) => element.Category?.Id.Value == category;
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<long> categories;

        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted = false) : base(inverted)
        {
            this.categories = new HashSet<long>(categories.Select(c => (long)c));
        }

        internal override bool? Test(Element element) => element.Category != null && categories.Contains(element.Category.Id.Value);
    }

    public class ExclusionFilter : ElementFilter
    {
        private readonly HashSet<ElementId> excluded;

        public ExclusionFilter(ICollection<ElementId> idsToExclude, bool inverted = false) : base(inverted)
        {
            excluded = new HashSet<ElementId>(idsToExclude);
        }

        internal override bool? Test(Element element) => !excluded.Contains(element.Id);
    }

    public class LogicalAndFilter : ElementFilter
    {
        private readonly List<ElementFilter> filters;

        public LogicalAndFilter(IList<ElementFilter> filters, bool inverted = false) : base(inverted)
        {
            this.filters = filters.Count > 0 ? filters.ToList() : throw new RevitArgumentException("The filter collection is empty.");
        }

        public LogicalAndFilter(ElementFilter filter1, ElementFilter filter2) : this(new List<ElementFilter> { filter1, filter2 })
        {
        }

        internal override bool? Test(Element element) => filters.All(f => f.PassesFilter(element));
    }

    public class ElementParameterFilter : ElementFilter
    {
        private readonly List<FilterRule> rules;

        public ElementParameterFilter(FilterRule rule, bool inverted = false) : this(new List<FilterRule> { rule }, inverted)
        {
        }

        public ElementParameterFilter(IList<FilterRule> rules, bool inverted = false) : base(inverted)
        {
            this.rules = rules.ToList();
        }

        internal override bool? Test(Element element)
        {
            bool all = true;
            foreach (FilterRule rule in rules)
            {
                bool? r = rule.Test(element);
                if (r == null) return null;
                all &= r.Value;
            }
            return all;
        }
    }

    public abstract class FilterableValueProvider
    {
    }

    // The element's parameter (or its type's) with this id
    public class ParameterValueProvider : FilterableValueProvider
    {
        public ParameterValueProvider(ElementId parameter)
        {
            Parameter = parameter;
        }

        public ElementId Parameter { get; set; }

        internal Parameter Find(Element element) => element.Parameters.FirstOrDefault(p => p.Id == Parameter)
            ?? element.Document.GetElement(element.GetTypeId())?.Parameters.FirstOrDefault(p => p.Id == Parameter);
    }

    public abstract class FilterRule
    {
        // null when the element has no such parameter
        internal abstract bool? Test(Element element);
    }

    public class FilterInverseRule : FilterRule
    {
        private readonly FilterRule inner;

        public FilterInverseRule(FilterRule innerRule)
        {
            inner = innerRule;
        }

        internal override bool? Test(Element element) => !inner.Test(element);
    }

    public abstract class FilterStringRuleEvaluator
    {
        internal abstract bool Eval(string value, string rule);
    }

    public class FilterStringEquals : FilterStringRuleEvaluator
    {
        internal override bool Eval(string value, string rule) => string.Equals(value, rule, StringComparison.OrdinalIgnoreCase);
    }

    public class FilterStringContains : FilterStringRuleEvaluator
    {
        internal override bool Eval(string value, string rule) => value.IndexOf(rule, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public class FilterStringRule : FilterRule
    {
        private readonly ParameterValueProvider provider;
        private readonly FilterStringRuleEvaluator evaluator;

        public FilterStringRule(FilterableValueProvider valueProvider, FilterStringRuleEvaluator evaluator, string ruleString)
        {
            provider = (ParameterValueProvider)valueProvider;
            this.evaluator = evaluator;
            rule = ruleString;
        }

        private readonly string rule;

        internal override bool? Test(Element element)
        {
            Parameter p = provider.Find(element);
            if (p == null) return null;
            return evaluator.Eval((p.StorageType == StorageType.String ? p.AsString() : p.AsValueString()) ?? "", rule);
        }
    }

    public abstract class FilterNumericRuleEvaluator
    {
        internal abstract bool Eval(double value, double rule, double epsilon);
    }

    public class FilterNumericEquals : FilterNumericRuleEvaluator
    {
        internal override bool Eval(double value, double rule, double epsilon) => Math.Abs(value - rule) <= epsilon;
    }

    public class FilterNumericGreater : FilterNumericRuleEvaluator
    {
        internal override bool Eval(double value, double rule, double epsilon) => value - rule > epsilon;
    }

    public class FilterNumericGreaterOrEqual : FilterNumericRuleEvaluator
    {
        internal override bool Eval(double value, double rule, double epsilon) => value - rule >= -epsilon;
    }

    public class FilterNumericLess : FilterNumericRuleEvaluator
    {
        internal override bool Eval(double value, double rule, double epsilon) => rule - value > epsilon;
    }

    public abstract class FilterNumericValueRule : FilterRule
    {
        private readonly ParameterValueProvider provider;
        private readonly FilterNumericRuleEvaluator evaluator;
        private readonly double rule, epsilon;

        internal FilterNumericValueRule(FilterableValueProvider valueProvider, FilterNumericRuleEvaluator evaluator, double rule, double epsilon)
        {
            provider = (ParameterValueProvider)valueProvider;
            this.evaluator = evaluator;
            this.rule = rule;
            this.epsilon = epsilon;
        }

        internal override bool? Test(Element element)
        {
            Parameter p = provider.Find(element);
            if (p == null || (p.StorageType != StorageType.Integer && p.StorageType != StorageType.Double)) return null;
            return evaluator.Eval(p.StorageType == StorageType.Integer ? p.AsInteger() : p.AsDouble(), rule, epsilon);
        }
    }

    public class FilterIntegerRule : FilterNumericValueRule
    {
        public FilterIntegerRule(FilterableValueProvider valueProvider, FilterNumericRuleEvaluator evaluator, int ruleValue)
            : base(valueProvider, evaluator, ruleValue, 0)
        {
        }
    }

    public class FilterDoubleRule : FilterNumericValueRule
    {
        public FilterDoubleRule(FilterableValueProvider valueProvider, FilterNumericRuleEvaluator evaluator, double ruleValue, double epsilon)
            : base(valueProvider, evaluator, ruleValue, epsilon)
        {
        }
    }

    public static class ParameterFilterRuleFactory
    {
        private static ParameterValueProvider p(ElementId id) => new ParameterValueProvider(id);
        public static FilterRule CreateEqualsRule(ElementId parameter, int value) => new FilterIntegerRule(p(parameter), new FilterNumericEquals(), value);
        public static FilterRule CreateNotEqualsRule(ElementId parameter, int value) => new FilterInverseRule(CreateEqualsRule(parameter, value));
        public static FilterRule CreateGreaterRule(ElementId parameter, double value, double epsilon) => new FilterDoubleRule(p(parameter), new FilterNumericGreater(), value, epsilon);
        public static FilterRule CreateGreaterOrEqualRule(ElementId parameter, double value, double epsilon) => new FilterDoubleRule(p(parameter), new FilterNumericGreaterOrEqual(), value, epsilon);
        public static FilterRule CreateLessRule(ElementId parameter, double value, double epsilon) => new FilterDoubleRule(p(parameter), new FilterNumericLess(), value, epsilon);
        public static FilterRule CreateContainsRule(ElementId parameter, string value) => new FilterStringRule(p(parameter), new FilterStringContains(), value);
    }

    public class ParameterFilterElement : Element
    {
        private readonly List<ElementId> categories;
        private ElementFilter filter;

        private ParameterFilterElement(Document document, string name, ICollection<ElementId> categories) : base(document, null, name)
        {
            this.categories = categories.ToList();
        }

        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories)
        {
            if (document.Elements.OfType<ParameterFilterElement>().Any(f => f.Name == name))
                throw new RevitArgumentException("A filter named '" + name + "' already exists.");
            return document.Add(new ParameterFilterElement(document, name, categories));
        }

        public ElementFilter GetElementFilter() => filter;

        /// <summary>
        /// This stub stores any filter and always returns true, without checking it against the
        /// categories given at creation; Revit checks the filter against those categories.
        /// </summary>
        public bool SetElementFilter(ElementFilter elementFilter)
        {
            ElementFilter old = filter;
            Document.Change(() => filter = old);
            filter = elementFilter;
            return true;
        }
    }
}
