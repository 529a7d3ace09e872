// Stand-in for the host's API (in-memory): extensible storage - schemas built in this process,
// their fields, entities with typed values, data storage elements, the storage filter.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel
    {
        Public,
        Vendor
    }

    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> _schemas = new Dictionary<Guid, Schema>();
        private readonly List<Field> _fields;

        internal Schema(Guid guid, List<Field> fields)
        {
            GUID = guid;
            _fields = fields;
        }

        public Guid GUID { get; }

        /// <summary>
        /// Always true in this stub, unlike Revit, where it reads false once the schema object is
        /// no longer valid.
        /// </summary>
        public bool IsValidObject => true;

        /// <summary>
        /// The schema built in this process with the guid, or null.
        /// </summary>
        public static Schema Lookup(Guid guid)
        {
            lock (_schemas)
            {
                // Only schemas made by this stub's SchemaBuilder are found here, whereas Revit's
                // Lookup also finds schemas that came into memory with an opened document.
                return _schemas.TryGetValue(guid, out var schema) ? schema : null;
            }
        }

        /// <summary>
        /// Null when the schema has no field of that name.
        /// </summary>
        public Field GetField(string name)
        {
            return _fields.FirstOrDefault(f => f.FieldName == name);
        }

        internal static void Register(Schema schema)
        {
            lock (_schemas)
            {
                if (_schemas.ContainsKey(schema.GUID))
                {
                    throw new Exceptions.InvalidOperationException("A schema with this guid already exists.");
                }
                _schemas.Add(schema.GUID, schema);
            }
        }
    }

    internal enum ContainerType
    {
        Simple,
        Array
    }

    public class Field
    {
        internal Field(string name, Type valueType, ContainerType containerType, Guid subSchemaGuid, ForgeTypeId spec)
        {
            FieldName = name;
            ValueType = valueType;
            ContainerType = containerType;
            SubSchemaGUID = subSchemaGuid;
            Spec = spec;
        }

        /// <summary>
        /// Revit exposes the field's name, value type, container type and sub-schema guid publicly
        /// on Field, while this stub keeps them internal.
        /// </summary>
        internal string FieldName { get; }

        internal Type ValueType { get; }

        internal ContainerType ContainerType { get; }

        internal Guid SubSchemaGUID { get; }

        internal ForgeTypeId Spec { get; }

        /// <summary>
        /// The exact type Set and Get accept: the value type, or IList of it for an array field.
        /// </summary>
        internal Type AccessType => ContainerType == ContainerType.Array
                                        ? typeof(IList<>).MakeGenericType(ValueType)
                                        : ValueType;
    }

    public class FieldBuilder
    {
        internal FieldBuilder(string name, Type valueType, ContainerType containerType)
        {
            Name = name;
            ValueType = valueType;
            ContainerType = containerType;
        }

        internal string Name { get; }

        internal Type ValueType { get; }

        internal ContainerType ContainerType { get; }

        internal Guid SubSchemaGuid { get; private set; }

        internal ForgeTypeId Spec { get; private set; }

        /// <summary>
        /// The stand-in keeps no documentation.
        /// </summary>
        public FieldBuilder SetDocumentation(string documentation)
        {
            return this;
        }

        public FieldBuilder SetSubSchemaGUID(Guid guid)
        {
            SubSchemaGuid = guid;
            return this;
        }

        /// <summary>
        /// The spec of a floating-point field; its values are then written and read with a unit.
        /// </summary>
        public FieldBuilder SetSpec(ForgeTypeId specTypeId)
        {
            Spec = specTypeId;
            return this;
        }
    }

    public class SchemaBuilder
    {
        /// <summary>
        /// Revit also accepts XYZ and UV as field types, but this stub refuses them with an
        /// ArgumentException.
        /// </summary>
        private static readonly HashSet<Type> _valueTypes = new HashSet<Type>
        {
            typeof(bool), typeof(byte), typeof(short), typeof(int), typeof(float), typeof(double),
            typeof(string), typeof(Guid), typeof(ElementId), typeof(Entity)
        };

        private readonly Guid _guid;
        private readonly List<FieldBuilder> _fields = new List<FieldBuilder>();

        public SchemaBuilder(Guid guid)
        {
            _guid = guid;
        }

        /// <summary>
        /// The stand-in keeps no access levels, vendor id or schema name: anyone reads and writes.
        /// </summary>
        public SchemaBuilder SetReadAccessLevel(AccessLevel readAccessLevel)
        {
            return this;
        }

        public SchemaBuilder SetWriteAccessLevel(AccessLevel writeAccessLevel)
        {
            return this;
        }

        public SchemaBuilder SetVendorId(string vendorId)
        {
            return this;
        }

        public SchemaBuilder SetSchemaName(string schemaName)
        {
            return this;
        }

        public FieldBuilder AddSimpleField(string fieldName, Type fieldType)
        {
            return AddField(fieldName, fieldType, ContainerType.Simple);
        }

        public FieldBuilder AddArrayField(string fieldName, Type fieldType)
        {
            return AddField(fieldName, fieldType, ContainerType.Array);
        }

        /// <summary>
        /// Registers the schema in the process; a second schema with the same guid is refused.
        /// </summary>
        public Schema Finish()
        {
            var fields = _fields.Select(f => new Field(f.Name, f.ValueType, f.ContainerType, f.SubSchemaGuid, f.Spec)).ToList();
            var schema = new Schema(_guid, fields);
            Schema.Register(schema);
            return schema;
        }

        private FieldBuilder AddField(string fieldName, Type fieldType, ContainerType containerType)
        {
            if (!_valueTypes.Contains(fieldType))
            {
                throw new Exceptions.ArgumentException("The type is not a valid field type.", nameof(fieldType));
            }
            var builder = new FieldBuilder(fieldName, fieldType, containerType);
            _fields.Add(builder);
            return builder;
        }
    }

    /// <summary>
    /// The values of one schema's fields. Set and Get take exactly the field's type (IList of the
    /// value type for an array field); doubles of a field with a spec take a unit.
    /// </summary>
    public class Entity
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public Entity()
        {
        }

        public Entity(Schema schema)
        {
            Schema = schema;
        }

        public Schema Schema { get; }

        public Guid SchemaGUID => Schema?.GUID ?? Guid.Empty;

        /// <summary>
        /// Always true in this stub, unlike Revit, where it reads false once the entity object is
        /// no longer valid.
        /// </summary>
        public bool IsValidObject => true;

        public bool IsValid()
        {
            return Schema != null;
        }

        public T Get<T>(Field field)
        {
            return (T)GetValue(field, typeof(T), null);
        }

        public T Get<T>(string fieldName)
        {
            return (T)GetValue(Schema.GetField(fieldName), typeof(T), null);
        }

        public T Get<T>(Field field, ForgeTypeId unitTypeId)
        {
            return (T)GetValue(field, typeof(T), unitTypeId);
        }

        public void Set<T>(Field field, T value)
        {
            SetValue(field, typeof(T), value, null);
        }

        public void Set<T>(string fieldName, T value)
        {
            SetValue(Schema.GetField(fieldName), typeof(T), value, null);
        }

        public void Set<T>(Field field, T value, ForgeTypeId unitTypeId)
        {
            SetValue(field, typeof(T), value, unitTypeId);
        }

        internal Entity Copy()
        {
            var copy = new Entity(Schema);
            foreach (var pair in _values)
            {
                copy._values[pair.Key] = CopyValue(pair.Value);
            }
            return copy;
        }

        private object GetValue(Field field, Type type, ForgeTypeId unit)
        {
            CheckAccess(field, type, unit);
            if (!_values.TryGetValue(field.FieldName, out var stored))
            {
                stored = DefaultValue(field);
            }
            var value = CopyValue(stored);
            if (unit != null && field.ContainerType == ContainerType.Simple && value is double number)
            {
                return UnitUtils.ConvertFromInternalUnits(number, unit);
            }
            return value;
        }

        private void SetValue(Field field, Type type, object value, ForgeTypeId unit)
        {
            CheckAccess(field, type, unit);
            if (field.ValueType == typeof(Entity))
            {
                var entities = field.ContainerType == ContainerType.Array ? ((IList<Entity>)value).ToList() : new List<Entity> { (Entity)value };
                foreach (var entity in entities)
                {
                    if (field.SubSchemaGUID != Guid.Empty && entity.SchemaGUID != field.SubSchemaGUID)
                    {
                        throw new Exceptions.ArgumentException("An entity in the value is not of the field's sub-schema.", nameof(value));
                    }
                }
            }
            if (unit != null && field.ContainerType == ContainerType.Simple && value is double number)
            {
                value = number * UnitTable.GetUnit(unit).Factor;
            }
            _values[field.FieldName] = CopyValue(value);
        }

        private void CheckAccess(Field field, Type type, ForgeTypeId unit)
        {
            if (type != field.AccessType)
            {
                throw new Exceptions.ArgumentException(
                    "The type " + type.Name + " does not match the field '" + field.FieldName + "' of type " + field.AccessType.Name + ".",
                    nameof(field));
            }
            if (field.Spec == null)
            {
                if (unit != null)
                {
                    throw new Exceptions.ArgumentException("The field '" + field.FieldName + "' has no spec; its values take no unit.", "unitTypeId");
                }
                return;
            }
            if (unit == null)
            {
                throw new Exceptions.ArgumentException("The field '" + field.FieldName + "' has a spec; its values need a unit.", nameof(field));
            }
            if (!UnitTable.IsUnit(unit) || UnitTable.GetUnit(unit).Dimension != UnitTable.GetSpecDimension(field.Spec))
            {
                throw new Exceptions.ArgumentException("The unit does not suit the spec of the field '" + field.FieldName + "'.", "unitTypeId");
            }
        }

        private static object DefaultValue(Field field)
        {
            if (field.ContainerType == ContainerType.Array)
            {
                return Activator.CreateInstance(typeof(List<>).MakeGenericType(field.ValueType));
            }
            if (field.ValueType == typeof(string))
            {
                return string.Empty;
            }
            if (field.ValueType == typeof(ElementId))
            {
                return ElementId.InvalidElementId;
            }
            if (field.ValueType == typeof(Entity))
            {
                return new Entity();
            }
            return Activator.CreateInstance(field.ValueType);
        }

        /// <summary>
        /// Entities and lists are held as copies, so a later change to what was set or got does
        /// not reach the stored values.
        /// </summary>
        private static object CopyValue(object value)
        {
            switch (value)
            {
                case Entity entity:
                    return entity.Copy();
                case System.Collections.IList list:
                    var elementType = list.GetType().IsArray
                                          ? list.GetType().GetElementType()
                                          : list.GetType().GetGenericArguments().FirstOrDefault() ?? typeof(object);
                    var copy = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType));
                    foreach (var item in list)
                    {
                        copy.Add(CopyValue(item));
                    }
                    return copy;
                default:
                    return value;
            }
        }
    }

    /// <summary>
    /// An element that only carries entities.
    /// </summary>
    public partial class DataStorage : Element
    {
        internal DataStorage()
        {
        }

        public static DataStorage Create(Document document)
        {
            document.EnsureModifiable();
            return document.AddElementInternal(new DataStorage(), null, string.Empty);
        }
    }

    /// <summary>
    /// Passes elements that carry an entity of the schema.
    /// </summary>
    public class ExtensibleStorageFilter : ElementFilter
    {
        private readonly Guid _schemaGuid;

        public ExtensibleStorageFilter(Guid schemaGuid)
        {
            _schemaGuid = schemaGuid;
        }

        internal override bool Passes(Element element)
        {
            return element.HasEntity(_schemaGuid);
        }
    }
}
