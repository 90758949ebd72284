// Stand-in for the host's API (Autodesk.Revit.DB): the element collector, the element filters and rules,
// and the view filter elements. Filters are evaluated for real against the in-memory document.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> query;

        public FilteredElementCollector(Document document)
        {
            // Unlike Revit, which throws when a collector with no filter applied is iterated, this
            // stub gives every element.
            query = document.Elements;
        }

        /// <summary>The elements visible in a view: every element not hidden there and not owned by another view.</summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            // An id that is not a view gives every element but views and types here, where Revit
            // throws.
            View view = document.GetElement(viewId) as View;
            if (view is ViewSchedule schedule)
            {
                query = schedule.RowElements();
                return;
            }
            query = document.Elements.Where(e => !(e is View) && !(e is ElementType)
                && (e.OwnerViewId == ElementId.InvalidElementId || e.OwnerViewId == viewId)
                && (view == null || !view.IsHidden(e)));
        }

        public FilteredElementCollector OfClass(Type type) => Where(e => type.IsInstanceOfType(e));

        public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Category?.BuiltInCategory == category);

        public FilteredElementCollector OfCategoryId(ElementId categoryId) => Where(e => e.Category != null && e.Category.Id == categoryId);

        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));

        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesElement);

        public IList<Element> ToElements() => query.ToList();

        public ICollection<ElementId> ToElementIds() => query.Select(e => e.Id).ToList();

        public int GetElementCount() => query.Count();

        public IEnumerator<Element> GetEnumerator() => query.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private FilteredElementCollector Where(Func<Element, bool> predicate)
        {
            query = query.Where(predicate).ToList();
            return this;
        }
    }

    public abstract class ElementFilter
    {
        public abstract bool PassesElement(Element element);
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<long> categories;

        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { this.categories = new HashSet<long>(categories.Select(c => (long)c)); }

        public override bool PassesElement(Element element) => element.Category != null && categories.Contains(element.Category.Id.Value);
    }

    public class ElementParameterFilter : ElementFilter
    {
        private readonly List<FilterRule> rules;

        public ElementParameterFilter(FilterRule rule) : this(new List<FilterRule> { rule }) { }

        public ElementParameterFilter(IList<FilterRule> rules) { this.rules = rules.ToList(); }

        public IList<FilterRule> GetRules() => rules.ToList();

        public override bool PassesElement(Element element) => rules.All(r => r.ElementPasses(element));
    }

    public class LogicalOrFilter : ElementFilter
    {
        private readonly List<ElementFilter> filters;

        public LogicalOrFilter(IList<ElementFilter> filters) { this.filters = filters.ToList(); }

        public override bool PassesElement(Element element) => filters.Any(f => f.PassesElement(element));
    }

    /// <summary>A rule on one parameter: compares the element's value with the rule's value.</summary>
    public class FilterRule
    {
        private readonly Func<Parameter, bool> test;

        internal FilterRule(ElementId parameterId, Func<Parameter, bool> test)
        {
            ParameterId = parameterId;
            this.test = test;
        }

        public ElementId ParameterId { get; }

        public bool ElementPasses(Element element)
        {
            Parameter parameter = element.Parameters.FirstOrDefault(p => p.Id == ParameterId);
            return parameter != null && test(parameter);
        }
    }

    public static class ParameterFilterRuleFactory
    {
        private static int Compare(Parameter p, string value) => string.Compare(p.AsString() ?? p.AsValueString() ?? string.Empty, value, StringComparison.OrdinalIgnoreCase);

        private static int Compare(Parameter p, double value, double epsilon)
        {
            double actual = p.StorageType == StorageType.Integer ? p.AsInteger() : p.AsDouble();
            return Math.Abs(actual - value) <= epsilon ? 0 : actual.CompareTo(value);
        }

        private static int Compare(Parameter p, ElementId value) => p.AsElementId().Value.CompareTo(value.Value);

        public static FilterRule CreateEqualsRule(ElementId parameter, string value) => new FilterRule(parameter, p => Compare(p, value) == 0);
        public static FilterRule CreateEqualsRule(ElementId parameter, int value) => new FilterRule(parameter, p => Compare(p, value, 0) == 0);
        public static FilterRule CreateEqualsRule(ElementId parameter, double value, double epsilon) => new FilterRule(parameter, p => Compare(p, value, epsilon) == 0);
        public static FilterRule CreateEqualsRule(ElementId parameter, ElementId value) => new FilterRule(parameter, p => Compare(p, value) == 0);

        public static FilterRule CreateNotEqualsRule(ElementId parameter, string value) => new FilterRule(parameter, p => Compare(p, value) != 0);
        public static FilterRule CreateNotEqualsRule(ElementId parameter, int value) => new FilterRule(parameter, p => Compare(p, value, 0) != 0);
        public static FilterRule CreateNotEqualsRule(ElementId parameter, double value, double epsilon) => new FilterRule(parameter, p => Compare(p, value, epsilon) != 0);
        public static FilterRule CreateNotEqualsRule(ElementId parameter, ElementId value) => new FilterRule(parameter, p => Compare(p, value) != 0);

        public static FilterRule CreateGreaterRule(ElementId parameter, string value) => new FilterRule(parameter, p => Compare(p, value) > 0);
        public static FilterRule CreateGreaterRule(ElementId parameter, int value) => new FilterRule(parameter, p => Compare(p, value, 0) > 0);
        public static FilterRule CreateGreaterRule(ElementId parameter, double value, double epsilon) => new FilterRule(parameter, p => Compare(p, value, epsilon) > 0);

        public static FilterRule CreateLessRule(ElementId parameter, string value) => new FilterRule(parameter, p => Compare(p, value) < 0);
        public static FilterRule CreateLessRule(ElementId parameter, int value) => new FilterRule(parameter, p => Compare(p, value, 0) < 0);
        public static FilterRule CreateLessRule(ElementId parameter, double value, double epsilon) => new FilterRule(parameter, p => Compare(p, value, epsilon) < 0);

        public static FilterRule CreateContainsRule(ElementId parameter, string value) =>
            new FilterRule(parameter, p => (p.AsString() ?? string.Empty).IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0);

        public static FilterRule CreateBeginsWithRule(ElementId parameter, string value) =>
            new FilterRule(parameter, p => (p.AsString() ?? string.Empty).StartsWith(value, StringComparison.OrdinalIgnoreCase));
    }

    public class FilterElement : Element
    {
        protected FilterElement(Document document, string name) : base(document) { Name = name; }
    }

    public class ParameterFilterElement : FilterElement
    {
        private readonly List<ElementId> categories;
        private readonly ElementFilter filter;

        private ParameterFilterElement(Document document, string name, ICollection<ElementId> categories, ElementFilter filter) : base(document, name)
        {
            this.categories = categories.ToList();
            this.filter = filter;
        }

        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories) =>
            Create(document, name, categories, null);

        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories, ElementFilter filter)
        {
            if (document.OfType<FilterElement>().Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new Exceptions.ArgumentException("A filter with this name already exists.");
            return new ParameterFilterElement(document, name, categories, filter);
        }

        /// <summary>
        /// The document and categories are ignored here; Revit also checks that the filter's
        /// parameters apply to those categories.
        /// </summary>
        public static bool ElementFilterIsAcceptableForParameterFilterElement(Document document, ISet<ElementId> categories, ElementFilter filter) =>
            filter is ElementParameterFilter || filter is LogicalOrFilter;

        public ICollection<ElementId> GetCategories() => categories.ToList();

        public ElementFilter GetElementFilter() => filter;

        internal bool Matches(Element element) =>
            element.Category != null && categories.Contains(element.Category.Id) && (filter == null || filter.PassesElement(element));
    }

    public class SelectionFilterElement : FilterElement
    {
        private SelectionFilterElement(Document document, string name) : base(document, name) { }
    }

    public static class ParameterFilterUtilities
    {
        /// <summary>The parameters that every element of the given categories carries.</summary>
        public static ICollection<ElementId> GetFilterableParametersInCommon(Document document, ICollection<ElementId> categories)
        {
            // Built from the elements present, so categories with no element give an empty list;
            // Revit answers from the categories themselves.
            List<Element> elements = document.Elements.Where(e => !(e is ElementType) && e.Category != null && categories.Contains(e.Category.Id)).ToList();
            if (elements.Count == 0) return new List<ElementId>();
            IEnumerable<ElementId> common = elements[0].Parameters.Select(p => p.Id);
            foreach (Element element in elements.Skip(1)) common = common.Intersect(element.Parameters.Select(p => p.Id));
            return common.Where(id => id != ElementId.InvalidElementId).ToList();
        }
    }
}
