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

        internal Schema(Guid guid, string name, AccessLevel readAccessLevel, AccessLevel writeAccessLevel, string vendorId, List<Field> fields)
        {
            GUID = guid;
            SchemaName = name;
            ReadAccessLevel = readAccessLevel;
            WriteAccessLevel = writeAccessLevel;
            VendorId = vendorId;
            _fields = fields;
            foreach (var field in fields)
            {
                field.Schema = this;
            }
        }

        public Guid GUID { get; }

        internal string SchemaName { get; }

        internal AccessLevel ReadAccessLevel { get; }

        internal AccessLevel WriteAccessLevel { get; }

        internal string VendorId { get; }

        public bool IsValidObject => true;

        /// <summary>
        /// The schema built in this process with the guid, or null.
        /// </summary>
        public static Schema Lookup(Guid guid)
        {
            lock (_schemas)
            {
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

        internal string FieldName { get; }

        internal Type ValueType { get; }

        internal ContainerType ContainerType { get; }

        internal Guid SubSchemaGUID { get; }

        internal ForgeTypeId Spec { get; }

        internal Schema Schema { get; set; }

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

        internal string Documentation { get; private set; }

        public FieldBuilder SetDocumentation(string documentation)
        {
            Documentation = documentation;
            return this;
        }

        public FieldBuilder SetSubSchemaGUID(Guid guid)
        {
            if (ValueType != typeof(Entity))
            {
                throw new Exceptions.InvalidOperationException("Only a field of entities has a sub-schema.");
            }
            SubSchemaGuid = guid;
            return this;
        }

        /// <summary>
        /// The spec of a floating-point field; its values are then written and read with a unit.
        /// </summary>
        public FieldBuilder SetSpec(ForgeTypeId specTypeId)
        {
            if (ValueType != typeof(double) && ValueType != typeof(float))
            {
                throw new Exceptions.InvalidOperationException("Only a floating-point field has a spec.");
            }
            if (specTypeId is null || !UnitTable.Specs.ContainsKey(specTypeId) || UnitTable.GetSpecDimension(specTypeId) == null)
            {
                throw new Exceptions.ArgumentException("The spec is not a spec with units.", nameof(specTypeId));
            }
            Spec = specTypeId;
            return this;
        }
    }

    public class SchemaBuilder
    {
        private static readonly HashSet<Type> _valueTypes = new HashSet<Type>
        {
            typeof(bool), typeof(byte), typeof(short), typeof(int), typeof(float), typeof(double),
            typeof(string), typeof(Guid), typeof(ElementId), typeof(XYZ), typeof(Entity)
        };

        private readonly Guid _guid;
        private readonly List<FieldBuilder> _fields = new List<FieldBuilder>();
        private string _schemaName;
        private string _vendorId;
        private AccessLevel _readAccessLevel = AccessLevel.Public;
        private AccessLevel _writeAccessLevel = AccessLevel.Public;
        private bool _finished;

        public SchemaBuilder(Guid guid)
        {
            if (guid == Guid.Empty)
            {
                throw new Exceptions.ArgumentException("The schema guid must not be empty.", nameof(guid));
            }
            _guid = guid;
        }

        public SchemaBuilder SetReadAccessLevel(AccessLevel readAccessLevel)
        {
            _readAccessLevel = readAccessLevel;
            return this;
        }

        public SchemaBuilder SetWriteAccessLevel(AccessLevel writeAccessLevel)
        {
            _writeAccessLevel = writeAccessLevel;
            return this;
        }

        public SchemaBuilder SetVendorId(string vendorId)
        {
            _vendorId = vendorId;
            return this;
        }

        public SchemaBuilder SetSchemaName(string schemaName)
        {
            if (!IsValidName(schemaName))
            {
                throw new Exceptions.ArgumentException("The schema name is not a valid name.", nameof(schemaName));
            }
            _schemaName = schemaName;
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
            if (_finished)
            {
                throw new Exceptions.InvalidOperationException("The schema has already been finished.");
            }
            if (_schemaName == null)
            {
                throw new Exceptions.InvalidOperationException("The schema has no name.");
            }
            if ((_readAccessLevel == AccessLevel.Vendor || _writeAccessLevel == AccessLevel.Vendor) && string.IsNullOrEmpty(_vendorId))
            {
                throw new Exceptions.InvalidOperationException("A vendor access level needs a vendor id.");
            }
            var fields = _fields.Select(f => new Field(f.Name, f.ValueType, f.ContainerType, f.SubSchemaGuid, f.Spec)).ToList();
            var schema = new Schema(_guid, _schemaName, _readAccessLevel, _writeAccessLevel, _vendorId, fields);
            Schema.Register(schema);
            _finished = true;
            return schema;
        }

        private FieldBuilder AddField(string fieldName, Type fieldType, ContainerType containerType)
        {
            if (!IsValidName(fieldName))
            {
                throw new Exceptions.ArgumentException("The field name is not a valid name.", nameof(fieldName));
            }
            if (_fields.Any(f => f.Name == fieldName))
            {
                throw new Exceptions.ArgumentException("The schema already has a field of that name.", nameof(fieldName));
            }
            if (fieldType == null || !_valueTypes.Contains(fieldType))
            {
                throw new Exceptions.ArgumentException("The type is not a valid field type.", nameof(fieldType));
            }
            var builder = new FieldBuilder(fieldName, fieldType, containerType);
            _fields.Add(builder);
            return builder;
        }

        private static bool IsValidName(string name)
        {
            return !string.IsNullOrEmpty(name)
                   && (char.IsLetter(name[0]) || name[0] == '_')
                   && name.All(c => char.IsLetterOrDigit(c) || c == '_');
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
            Schema = schema ?? throw new Exceptions.ArgumentNullException(nameof(schema));
        }

        public Schema Schema { get; }

        public Guid SchemaGUID => Schema?.GUID ?? Guid.Empty;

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
            return (T)GetValue(FieldByName(fieldName), typeof(T), null);
        }

        public T Get<T>(Field field, ForgeTypeId unitTypeId)
        {
            return (T)GetValue(field, typeof(T), unitTypeId ?? throw new Exceptions.ArgumentNullException(nameof(unitTypeId)));
        }

        public void Set<T>(Field field, T value)
        {
            SetValue(field, typeof(T), value, null);
        }

        public void Set<T>(string fieldName, T value)
        {
            SetValue(FieldByName(fieldName), typeof(T), value, null);
        }

        public void Set<T>(Field field, T value, ForgeTypeId unitTypeId)
        {
            SetValue(field, typeof(T), value, unitTypeId ?? throw new Exceptions.ArgumentNullException(nameof(unitTypeId)));
        }

        internal Entity Copy()
        {
            var copy = Schema == null ? new Entity() : new Entity(Schema);
            foreach (var pair in _values)
            {
                copy._values[pair.Key] = CopyValue(pair.Value);
            }
            return copy;
        }

        private Field FieldByName(string fieldName)
        {
            EnsureValid();
            var field = Schema.GetField(fieldName);
            if (field == null)
            {
                throw new Exceptions.ArgumentException("The schema has no field named '" + fieldName + "'.", nameof(fieldName));
            }
            return field;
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
            if (value == null)
            {
                throw new Exceptions.ArgumentNullException("value");
            }
            if (field.ValueType == typeof(Entity))
            {
                var entities = field.ContainerType == ContainerType.Array ? ((IList<Entity>)value).ToList() : new List<Entity> { (Entity)value };
                foreach (var entity in entities)
                {
                    if (entity == null || !entity.IsValid())
                    {
                        throw new Exceptions.ArgumentException("An entity in the value is not valid.", nameof(value));
                    }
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
            EnsureValid();
            if (field == null)
            {
                throw new Exceptions.ArgumentNullException(nameof(field));
            }
            if (field.Schema != Schema)
            {
                throw new Exceptions.ArgumentException("The field does not belong to the entity's schema.", nameof(field));
            }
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

        private void EnsureValid()
        {
            if (Schema == null)
            {
                throw new Exceptions.InvalidOperationException("The entity is not valid.");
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
            if (field.ValueType == typeof(XYZ))
            {
                return new XYZ(0, 0, 0);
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
            if (document == null)
            {
                throw new Exceptions.ArgumentNullException(nameof(document));
            }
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
