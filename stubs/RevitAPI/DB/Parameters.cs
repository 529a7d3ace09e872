// Stand-in for the host's API (in-memory): parameters of elements, their definitions and values,
// shared parameter elements.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Built-in parameters, int-based; the values are this stand-in's own (negative, as built-in
    /// ids are). A built-in parameter's id is its value.
    /// </summary>
    public enum BuiltInParameter
    {
        INVALID = -1,
        ELEM_CATEGORY_PARAM = -4000001,
        ELEM_CATEGORY_PARAM_MT = -4000002,
        ELEM_FAMILY_PARAM = -4000003,
        ELEM_TYPE_PARAM = -4000004,
        SYMBOL_NAME_PARAM = -4000005,
        SYMBOL_FAMILY_NAME_PARAM = -4000006,
        MATERIAL_NAME = -4000007,
        PHASE_CREATED = -4000008,
        PHASE_DEMOLISHED = -4000009,
        HOST_FLIPPED = -4000010,
        DOOR_NUMBER = -4000011
    }

    public enum StorageType
    {
        None,
        Integer,
        Double,
        String,
        ElementId
    }

    public class Definition
    {
        private readonly ForgeTypeId _dataType;

        internal Definition(string name, ForgeTypeId dataType)
        {
            Name = name;
            _dataType = dataType ?? new ForgeTypeId();
        }

        public string Name { get; }

        public ForgeTypeId GetDataType()
        {
            return _dataType;
        }
    }

    /// <summary>
    /// A parameter of one element. Values of lengths, areas and the like are held in internal
    /// units; the display unit comes from the document's units for the parameter's spec.
    /// </summary>
    public class Parameter
    {
        private object _value;

        internal Parameter(Element element, Definition definition, ElementId id, StorageType storageType,
                           object value, bool isReadOnly, Guid? sharedGuid)
        {
            Element = element;
            Definition = definition;
            Id = id;
            StorageType = storageType;
            IsReadOnly = isReadOnly;
            SharedGuid = sharedGuid;
            _value = value;
            HasValue = value != null;
        }

        internal Guid? SharedGuid { get; }

        public Element Element { get; }

        public Definition Definition { get; }

        public ElementId Id { get; }

        public StorageType StorageType { get; }

        public bool HasValue { get; private set; }

        public bool IsReadOnly { get; }

        internal bool IsShared => SharedGuid.HasValue;

        public string AsString()
        {
            return StorageType == StorageType.String ? (string)_value : null;
        }

        public double AsDouble()
        {
            return StorageType == StorageType.Double && _value != null ? (double)_value : 0.0;
        }

        public int AsInteger()
        {
            return StorageType == StorageType.Integer && _value != null ? (int)_value : 0;
        }

        public ElementId AsElementId()
        {
            return StorageType == StorageType.ElementId && _value != null ? (ElementId)_value : ElementId.InvalidElementId;
        }

        /// <summary>
        /// The value as the host shows it: a measurable double in the document's display unit
        /// with its symbol ("250 мм"), Yes/No as "Да"/"Нет", an element id as the element's name.
        /// </summary>
        public string AsValueString()
        {
            switch (StorageType)
            {
                case StorageType.Double:
                    var units = Element.Document?.GetUnits();
                    var spec = Definition.GetDataType();
                    if (units != null && units.HasFormatOptions(spec))
                    {
                        return units.GetFormatOptions(spec).Format(AsDouble());
                    }
                    return AsDouble().ToString(System.Globalization.CultureInfo.InvariantCulture);
                case StorageType.Integer:
                    if (Definition.GetDataType() == SpecTypeId.Boolean.YesNo)
                    {
                        return AsInteger() == 0 ? "Нет" : "Да";
                    }
                    return AsInteger().ToString();
                case StorageType.String:
                    return AsString();
                case StorageType.ElementId:
                    var id = AsElementId();
                    if (id == ElementId.InvalidElementId)
                    {
                        return string.Empty;
                    }
                    return Element.Document?.GetElement(id)?.Name ?? Element.Document?.Settings.Categories.Find(id)?.Name ?? string.Empty;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The display unit of a measurable double parameter.
        /// </summary>
        public ForgeTypeId GetUnitTypeId()
        {
            var units = Element.Document?.GetUnits();
            var spec = Definition.GetDataType();
            if (StorageType != StorageType.Double || units == null || !units.HasFormatOptions(spec))
            {
                throw new Exceptions.InvalidOperationException("The parameter has no display unit.");
            }
            return units.GetFormatOptions(spec).GetUnitTypeId();
        }

        public bool Set(string value)
        {
            return SetValue(StorageType.String, value);
        }

        public bool Set(double value)
        {
            return SetValue(StorageType.Double, value);
        }

        private bool SetValue(StorageType storageType, object value)
        {
            if (storageType != StorageType || IsReadOnly)
            {
                return false;
            }
            var document = Element.Document;
            document.EnsureModifiable();
            var oldValue = _value;
            var oldHasValue = HasValue;
            _value = value;
            HasValue = true;
            document.NotifyModified(Element, Id, () =>
            {
                _value = oldValue;
                HasValue = oldHasValue;
            });
            return true;
        }
    }

    public class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> _parameters;

        internal ParameterSet(IEnumerable<Parameter> parameters)
        {
            _parameters = parameters.ToList();
        }

        public IEnumerator GetEnumerator()
        {
            return _parameters.GetEnumerator();
        }
    }

    /// <summary>
    /// The element that stands for a shared parameter in a document; its id is the id of that
    /// parameter on every element.
    /// </summary>
    public class SharedParameterElement : Element
    {
        internal SharedParameterElement()
        {
        }

        public Guid GuidValue { get; internal set; }

        internal ForgeTypeId DataType { get; set; }
    }
}
