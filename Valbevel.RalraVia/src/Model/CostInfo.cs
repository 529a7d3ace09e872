/*
 * Holds the five cost parts of a norm or resource and converts them to and from a Revit
 * extensible-storage entity. GetOrCreateSchema returns the registered schema of a version, or
 * builds one with a double field for each name in _fieldNames. CreateExtensibleStorage writes with
 * the current version, while UpdateFromExtensibleStorage finds the version from the entity's
 * schema GUID and reads with that version's schema. Equality and hashing cover the same five
 * values.
 */
using System;
using Autodesk.Revit.DB.ExtensibleStorage;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.Model
{
    /// <summary>
    /// Cost breakdown of a norm or a resource, kept as a sub-entity of its owner.
    /// </summary>
    public class CostInfo : IEntityElement
    {
        /// <summary>
        /// Order matters here: CreateExtensibleStorage pairs each name with the value at the same
        /// index, so Direct goes to "Direct" and Material goes to "Material".
        /// </summary>
        private static readonly string[] _fieldNames = { "Direct", "Salary", "Machine", "Machinist", "Material" };

        /// <summary>
        /// Прямые затраты
        /// </summary>
        public double Direct { get; set; }

        /// <summary>
        /// Оплата труда
        /// </summary>
        public double Salary { get; set; }

        /// <summary>
        /// Эксплуатация машин
        /// </summary>
        public double Machine { get; set; }

        /// <summary>
        /// Оплата труда машинистов
        /// </summary>
        public double Machinist { get; set; }

        /// <summary>
        /// Материалы
        /// </summary>
        public double Material { get; set; }

        /// <summary>
        /// Version -1 asks the repository for the GUID of the current version.
        /// </summary>
        public Guid SchemaGuid => NormsSchemaRepository.GetSchemaGuid(GetType(), -1);

        public CostInfo() { }

        /// <summary>
        /// Throws when the entity is null, invalid, or has a schema GUID the repository knows no
        /// version for.
        /// </summary>
        public CostInfo(Entity entity)
        {
            if (!UpdateFromExtensibleStorage(entity))
            {
                throw new Exception("Attempt to create CostInfo from invalid entity");
            }
        }

        public Entity CreateExtensibleStorage()
        {
            var schema = GetOrCreateSchema();
            if (schema == null)
            {
                return null;
            }

            var entity = new Entity(schema);
            double[] values = { Direct, Salary, Machine, Machinist, Material };
            for (int i = 0; i < _fieldNames.Length; i++)
            {
                entity.SetCustomDouble(schema.GetField(_fieldNames[i]), values[i]);
            }

            return entity;
        }

        public bool UpdateFromExtensibleStorage(Entity entity)
        {
            if (entity == null || !entity.IsValid())
            {
                return false;
            }

            // A GUID the repository does not know yields a negative version, which ends the read
            // with false instead of building a schema.
            int version = NormsSchemaRepository.GetVersion(GetType(), entity.SchemaGUID);
            var schema = version < 0 ? null : GetOrCreateSchema(version);
            if (schema == null)
            {
                return false;
            }

            // All five fields are read by name for every version, since each version's schema is
            // built from the same names.
            Direct = entity.GetCustomDouble(schema.GetField("Direct"));
            Salary = entity.GetCustomDouble(schema.GetField("Salary"));
            Machine = entity.GetCustomDouble(schema.GetField("Machine"));
            Machinist = entity.GetCustomDouble(schema.GetField("Machinist"));
            Material = entity.GetCustomDouble(schema.GetField("Material"));
            return true;
        }

        public static Schema GetOrCreateSchema(int version = -1)
        {
            if (version < 0)
            {
                version = NormsSchemaRepository.CurrentVersion;
            }

            var schema = NormsSchemaRepository.GetSchema(typeof(CostInfo), version);
            if (schema == null)
            {
                // A schema not yet registered is built under the GUID the repository gives for
                // that version; anyone may read it, and only this vendor may write it.
                var schemaBuilder = new SchemaBuilder(NormsSchemaRepository.GetSchemaGuid(typeof(CostInfo), version));
                schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
                schemaBuilder.SetWriteAccessLevel(AccessLevel.Vendor);
                schemaBuilder.SetVendorId("VALBEVEL");
                schemaBuilder.SetSchemaName("CostInfo");
                foreach (var name in _fieldNames)
                {
                    schemaBuilder.AddSimpleField(name, typeof(double)).SetCustomUnitType();
                }

                schema = schemaBuilder.Finish();
            }

            return schema;
        }

        /// <summary>
        /// Combines the hashes of exactly the values Equals compares, so equal costs hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return Direct.GetHashCode() ^ Salary.GetHashCode() ^ Machine.GetHashCode() ^ Machinist.GetHashCode() ^ Material.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return obj is CostInfo other && Direct == other.Direct && Salary == other.Salary && Machine == other.Machine
                   && Machinist == other.Machinist && Material == other.Material;
        }
    }
}
