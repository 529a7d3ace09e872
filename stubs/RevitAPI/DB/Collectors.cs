// Stand-in for the host's API (in-memory): element collectors and the element filters they apply.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Collects the elements of a document, of a set of ids, or of a view, narrowed by the filters
    /// applied to it. Each filter method narrows this collector and returns it. Enumerating
    /// evaluates the filters against the document as it is at that moment.
    /// </summary>
    public class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document _document;
        private readonly Func<IEnumerable<Element>> _scope;
        private readonly List<Func<Element, bool>> _filters = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document)
        {
            _document = document;
            _scope = () => _document.ElementsInternal;
        }

        /// <summary>
        /// Throws for an empty id collection, as the host does.
        /// </summary>
        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
        {
            _document = document;
            if (elementIds.Count == 0)
            {
                throw new Exceptions.ArgumentException("The input element id collection is empty.", nameof(elementIds));
            }
            var ids = new HashSet<ElementId>(elementIds);
            _scope = () => _document.ElementsInternal.Where(e => ids.Contains(e.Id));
        }

        /// <summary>
        /// The elements visible in the view; for a schedule, the elements it lists.
        /// </summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            _document = document;
            var view = (View)document.GetElement(viewId);
            _scope = () => _document.ElementsInternal.Where(view.Shows);
        }

        public FilteredElementCollector OfCategory(BuiltInCategory category)
        {
            return WherePasses(new ElementCategoryFilter(category));
        }

        public FilteredElementCollector OfClass(Type type)
        {
            return WherePasses(new ElementClassFilter(type));
        }

        public FilteredElementCollector WhereElementIsNotElementType()
        {
            _filters.Add(e => !(e is ElementType));
            return this;
        }

        public FilteredElementCollector WhereElementIsViewIndependent()
        {
            _filters.Add(e => e.OwnerViewId == ElementId.InvalidElementId);
            return this;
        }

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            _filters.Add(filter.Passes);
            return this;
        }

        public IList<Element> ToElements()
        {
            return Evaluate();
        }

        public ICollection<ElementId> ToElementIds()
        {
            return Evaluate().Select(e => e.Id).ToList();
        }

        public IEnumerator<Element> GetEnumerator()
        {
            return Evaluate().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private List<Element> Evaluate()
        {
            return _scope().Where(e => _filters.All(f => f(e))).ToList();
        }
    }

    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element element);
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly ElementId _categoryId;

        public ElementCategoryFilter(BuiltInCategory category)
        {
            _categoryId = new ElementId((long)category);
        }

        internal override bool Passes(Element element)
        {
            return element.Category?.Id == _categoryId;
        }
    }

    /// <summary>
    /// Passes elements of the class or of a class derived from it.
    /// </summary>
    public class ElementClassFilter : ElementFilter
    {
        private readonly Type _type;

        public ElementClassFilter(Type type)
        {
            _type = type;
        }

        internal override bool Passes(Element element)
        {
            return _type.IsInstanceOfType(element);
        }
    }

    /// <summary>
    /// Passes elements on the level (the invalid id: elements that have no level).
    /// </summary>
    public class ElementLevelFilter : ElementFilter
    {
        private readonly ElementId _levelId;

        public ElementLevelFilter(ElementId levelId)
        {
            _levelId = levelId;
        }

        internal override bool Passes(Element element)
        {
            return element.LevelId == _levelId;
        }
    }

    /// <summary>
    /// Passes elements that satisfy the rule (or, inverted, that do not).
    /// </summary>
    public class ElementParameterFilter : ElementFilter
    {
        private readonly FilterRule _rule;
        private readonly bool _inverted;

        public ElementParameterFilter(FilterRule rule)
            : this(rule, false)
        {
        }

        public ElementParameterFilter(FilterRule rule, bool inverted)
        {
            _rule = rule;
            _inverted = inverted;
        }

        internal override bool Passes(Element element)
        {
            return _rule.Passes(element) != _inverted;
        }
    }

    public abstract class FilterRule
    {
        internal abstract bool Passes(Element element);
    }

    /// <summary>
    /// Passes elements that have a shared parameter of the name.
    /// </summary>
    public class SharedParameterApplicableRule : FilterRule
    {
        private readonly string _parameterName;

        public SharedParameterApplicableRule(string parameterName)
        {
            _parameterName = parameterName;
        }

        internal override bool Passes(Element element)
        {
            return element.ParameterList.Any(p => p.IsShared && p.Definition.Name == _parameterName);
        }
    }

    /// <summary>
    /// Compares the string value of a parameter; an element without the parameter fails.
    /// </summary>
    public class FilterStringRule : FilterRule
    {
        private readonly ParameterValueProvider _valueProvider;
        private readonly FilterStringRuleEvaluator _evaluator;
        private readonly string _ruleString;

        public FilterStringRule(ParameterValueProvider valueProvider, FilterStringRuleEvaluator evaluator, string ruleString)
        {
            _valueProvider = valueProvider;
            _evaluator = evaluator;
            _ruleString = ruleString;
        }

        internal override bool Passes(Element element)
        {
            var parameter = _valueProvider.GetParameter(element);
            if (parameter == null)
            {
                return false;
            }
            var value = parameter.StorageType == StorageType.String ? parameter.AsString() : parameter.AsValueString();
            return _evaluator.Evaluate(value ?? string.Empty, _ruleString);
        }
    }

    public class ParameterValueProvider
    {
        private readonly ElementId _parameterId;

        public ParameterValueProvider(ElementId parameterId)
        {
            _parameterId = parameterId;
        }

        internal Parameter GetParameter(Element element)
        {
            return element.ParameterList.FirstOrDefault(p => p.Id == _parameterId);
        }
    }

    public abstract class FilterStringRuleEvaluator
    {
        internal abstract bool Evaluate(string value, string ruleString);
    }

    public class FilterStringEquals : FilterStringRuleEvaluator
    {
        internal override bool Evaluate(string value, string ruleString)
        {
            return string.Equals(value, ruleString, StringComparison.Ordinal);
        }
    }
}
