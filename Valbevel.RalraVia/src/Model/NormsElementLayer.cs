/*
 * Maps one element layer (its id, material name and list of user parameters) to and from a Revit
 * extensible-storage Entity. CreateExtensibleStorage always writes with the current schema
 * version. UpdateFromExtensibleStorage finds the version from the entity's schema GUID and reads
 * with that version's schema. GetOrCreateSchema returns a registered schema or builds one whose
 * Params array field points at the NormsParameter sub-schema of the same version. Equality and
 * hashing use the same three values, with parameters compared element by element.
 */
using Autodesk.Revit.DB.ExtensibleStorage;
using System;
using System.Collections.Generic;
using System.Linq;

using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.Model
{
	public class NormsElementLayer : IEntityElement
	{
		public int LayerId { get; set; }
		public string MaterialName { get; set; }

		public IList<NormsParameter> Params { get; set; }

		public bool HaveUserParams { get { return this.Params != null && this.Params.Count > 0; } }

		public Guid SchemaGuid { get { return NormsSchemaRepository.GetSchemaGuid(GetType(), -1); } }

		public NormsElementLayer() { }

		/// <summary>
		/// Throws rather than leaving a half-filled layer when the entity is null, invalid or of a
		/// schema version unknown for this type.
		/// </summary>
		public NormsElementLayer(Entity entity)
		{
			if (!UpdateFromExtensibleStorage(entity))
				throw new Exception("Attempt to create NormsElementLayer from invalid entity");
		}

		public Entity CreateExtensibleStorage()
		{
			// -1 makes GetOrCreateSchema fall back to NormsSchemaRepository.CurrentVersion, so new
			// entities are always written in the current layout.
			int ver = -1;
			Schema schema = GetOrCreateSchema(ver);

			if (schema == null)
				return null;

			Entity entity = new Entity(schema);

			Field fld = schema.GetField("LayerId");
			entity.Set<int>(fld, this.LayerId);

			fld = schema.GetField("MaterialName");
			entity.Set<string>(fld, this.MaterialName);

			// Makes sure the NormsParameter schema of the same version exists before parameter
			// entities are built for the Params array, whose sub-schema GUID refers to it; the
			// returned schema is not needed here.
			NormsParameter.GetOrCreateSchema(ver);
			// A null Params leaves the array field unset instead of writing an empty list.
			if (this.Params != null)
			{
				fld = schema.GetField("Params");
				entity.Set<IList<Entity>>(fld, this.Params.Select(e => e.CreateExtensibleStorage()).ToList());
			}

			return entity;
		}

		public bool UpdateFromExtensibleStorage(Entity entity)
		{
			if (entity == null || !entity.IsValid())
				return false;

			// A negative version means the entity's schema GUID is not one registered for this
			// type, so the entity is rejected.
			int ver = NormsSchemaRepository.GetVersion(GetType(), entity.SchemaGUID);
			if (ver < 0)
				return false;

			Schema schema = GetOrCreateSchema(ver);
			if (schema == null)
				return false;

			this.LayerId = entity.Get<int>(schema.GetField("LayerId"));
			this.MaterialName = entity.Get<string>(schema.GetField("MaterialName"));
			// Each stored sub-entity becomes a NormsParameter through its Entity constructor, and
			// the new list replaces any previous one.
			this.Params = entity.Get<IList<Entity>>(schema.GetField("Params")).Select(e => new NormsParameter(e)).ToList();

			return true;
		}

		public static Schema GetOrCreateSchema(int version = -1)
		{
			if (version < 0)
				version = NormsSchemaRepository.CurrentVersion;

			Schema schema = NormsSchemaRepository.GetSchema(typeof(NormsElementLayer), version);

			if (schema == null)
			{
				// The GUID depends on type and version, so each version has its own schema and
				// entities are read with the schema of the version they were written in.
				SchemaBuilder schemaBuilder = new SchemaBuilder(NormsSchemaRepository.GetSchemaGuid(typeof(NormsElementLayer), version));

				schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
				// Anyone may read the data, but only code with vendor id VALBEVEL may write it.
				schemaBuilder.SetWriteAccessLevel(AccessLevel.Vendor);
				schemaBuilder.SetVendorId("VALBEVEL");
				schemaBuilder.SetSchemaName("NormElementLayer");

				schemaBuilder.AddSimpleField("LayerId", typeof(int)).SetDocumentation("Id слоя");
				schemaBuilder.AddSimpleField("MaterialName", typeof(string)).SetDocumentation("Название материала");

				FieldBuilder subSchemaField = schemaBuilder.AddArrayField("Params", typeof(Entity));
				subSchemaField.SetSubSchemaGUID(NormsSchemaRepository.GetSchemaGuid(typeof(NormsParameter), version));
				subSchemaField.SetDocumentation("Пользовательские параметры");

				schema = schemaBuilder.Finish();
			}
			return schema;
		}

		#region hashCode&Equals
		public override int GetHashCode()
		{
			// XOR of the three parts, with a null MaterialName adding 0; it uses the same values
			// CheckEquality compares.
			return LayerId.GetHashCode() ^ (MaterialName?.GetHashCode() ?? 0) ^ ListsComparer.GetListElementsHashCode(Params);
		}

		public override bool Equals(object obj)
		{
			if (this == obj)
				return true;

			if (obj == null)
				return false;
			
			// Exact type match, so an instance of a derived type never equals a base instance,
			// even when the values match.
			if (GetType() != obj.GetType())
				return false;
			
			return CheckEquality(this, (NormsElementLayer)obj);
		}

		protected static bool CheckEquality(NormsElementLayer first, NormsElementLayer second)
		{
			return first.LayerId == second.LayerId &&
				first.MaterialName == second.MaterialName &&
				ListsComparer.CheckListsEquality(first.Params, second.Params);
		}

		#endregion
	}
}
