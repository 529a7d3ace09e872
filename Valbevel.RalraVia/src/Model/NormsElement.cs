/*
 * Holds the estimate norms, user parameters, layers and proxy norms attached to one Revit element,
 * and persists them as a Revit extensible-storage entity. Loading goes through
 * UpdateFromExtensibleStorage, which reads only the fields that exist in the entity's schema
 * version; saving goes through CreateExtensibleStorage or UpdateExtensibleStorage, which always
 * use the current version. The flags IsUpdated, IsChanged, IsExported and IsNewlyAdded feed
 * NeedToResetNorms, HaveInvalidNorms and HaveChangedParams, which decide whether norms must be
 * recalculated. Proxy norms are serialized to XML, split into chunks in SubElementsNorms by
 * SaveNormsElementProxy, and joined back by GetNormsElementProxy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB.ExtensibleStorage;
using Valbevel.Common.Xml;
using Valbevel.Common5d.Norms.Proxy;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.Model
{
	public class NormsElement : IEntityElement
	{
		/// <summary>
		/// Maximum number of characters in each string that SaveNormsElementProxy puts into
		/// SubElementsNorms.
		/// </summary>
		private const int XML_CHUNK_LENGTH = 100000;

		public string ParentElementId { get; set; } = string.Empty;

		public IList<NormsElementLayer> Layers { get; set; }

		public IList<NormModel> Norms { get; set; }

		public IList<NormsParameter> Params { get; set; }

		public IList<NormsStringParameter> StringParams { get; set; }

		public string EstimateNo { get; set; } = string.Empty;

		public int Colors { get; set; }

		public Guid SchemaGuid { get { return NormsSchemaRepository.GetSchemaGuid(GetType(), -1); } }

		private bool _isExported;

		/// <summary>
		/// Свойство для исключения ложных срабатываний при загрузке нормового решения в плагин
		/// (появление лишних нормокомлектов)
		/// </summary>
		private bool _isUpdated;

		/// <summary>
		/// Setting true stamps the same error text onto every norm and every resource of every
		/// norm, so Norms must already be assigned. Setting false only clears the flag and leaves
		/// any earlier ErrorInfo on the norms as it was.
		/// </summary>
		public bool IsUpdated {
			get => _isUpdated;
			set {
				_isUpdated = value;

				string norm_error_info = value ? "Элемент, к которому привязаны сметные нормы был изменён" : string.Empty;

				if (_isUpdated) {
					foreach (var norm in Norms)
					{
						norm.ErrorInfo = norm_error_info;

						if (norm.HasResources)
						{
							foreach (var resource in norm.Resources)
							{
								resource.ErrorInfo = norm_error_info;
							}
						}
					}
				}
			}
		}

		public bool IsChanged { get; set; }

		public bool IsNewlyAdded { get; set; }

		/// <summary>
		/// Marking the element as exported also clears IsChanged. Clearing the flag leaves
		/// IsChanged untouched.
		/// </summary>
		public bool IsExported {
			get => _isExported;
			set {
				_isExported = value;
				if (_isExported) {
					IsChanged = false;
				}
			}
		}

		/// <summary>
		/// Ordered chunks of one XML document; joining them in order rebuilds the full XML.
		/// </summary>
		public IList<string> SubElementsNorms { get; set; } = new List<string>();

		public bool IsIgnored {
			get {
				// IsIgnored is true only when the single remaining norm is the ignored-element
				// marker.
				if (Norms == null || Norms.Count != 1) {
					return false;
				}
				return Norms[0].IsIgnoredElement;
			}
		}

		/// <summary>
		/// A null Norms makes the lifted comparison false, so an element counts as having norms
		/// when it has at least one norm or any proxy chunk.
		/// </summary>
		public bool HasNorms => (Norms?.Count > 0) || HasProxyNorms;

		public bool HasLayers => (Layers != null) && (Layers.Count > 0);

		public bool HasUserParams {
			get {
				if ((Params != null) && (Params.Count > 0))
					return true;
				// Parameters defined only on layers also count as user parameters.
				return HasLayers && Layers.Any(l => l.HaveUserParams);
			}
		}

		public bool HasStringParams => (StringParams != null) && (StringParams.Count > 0);

		public bool HasEstimateNo => !string.IsNullOrWhiteSpace(EstimateNo);

		public bool HasColors => (Colors != 0);
		public bool HasProxyNorms => (SubElementsNorms?.Count > 0);

		public bool HasSpecNorms {
			get {
				if (Norms == null) return false;
				// True when a norm is itself a spec norm or when any of its resources is a spec
				// resource.
				return Norms.Any(n => n.IsSpecNorm ||
				                      (n.HasResources &&
				                       n.Resources.Any(r => r.IsSpecResource)));
			}
		}

		public bool HasInvalidSpecNorms {
			get {
				if (Norms == null) return false;
				return Norms.Any(n => (n.IsSpecNorm && !n.IsValidValue) ||
				                      (n.HasResources &&
				                       n.Resources.Any(r => r.IsSpecResource && !r.IsValidValue)));
			}
		}

		/// <summary>
		/// Признак того, что необходимо переоценить сметные нормы и/или найти элементы,
		/// которые им соответствуют
		/// </summary>
		public bool NeedToResetNorms {
			get {
				// True for an element that is not newly added and has no norms, colors or estimate
				// number, or whenever any norm is invalid or a referenced parameter changed.
				// Example: a newly added element with no norms, no invalid norms and no changed
				// parameters gives false; a loaded element with none of the four gives true.
				return !(IsNewlyAdded
				        || HasNorms
				        || HasColors
				        || HasEstimateNo)
				       || HaveInvalidNorms || HaveChangedParams;
			}
		}

		/// <summary>
		/// Признак того, что есть неверно отработанная норма (с отрицательным кодом ошибки)
		/// (в том числе, отсутствует Id типоразмера Norm5d)
		/// </summary>
		public bool HaveInvalidNorms {
			get {
				if (HasNorms) {
					// Proxy norms alone make HasNorms true while Norms is null.
					return Norms?.Any(nrm => !nrm.IsValidValue) == true;
				}
				return false;
			}
		}

		/// <summary>
		/// Признак того, что изменился пользовательский параметр, от которого зависят формулы математики
		/// </summary>
		public bool HaveChangedParams {
			get {
				// IsUpdated alone forces a recalculation, with no formula check.
				if (IsUpdated) return true;
				// Layer parameters alone make HasUserParams true while Params is null.
				if (!HasUserParams || Params == null || Norms == null) return false;

				// Only IsChanged on the element-level Params is looked at; changes are then
				// matched by name.
				var changedParamsName = Params.Where(p => p.IsChanged).Select(p => p.Name).ToList();
				if (!changedParamsName.Any()) return false;

				foreach (var norm in Norms) {
					foreach(string param in FindParamsInFormula(norm.Formula)) {
						// Each match looks like "{a|b}". The outer braces are stripped, and every
						// name separated by '|' is looked up. The result is true as soon as any
						// formula in any norm refers to a changed parameter.
						foreach (string paramName in param.Remove(param.Length - 1).Remove(0, 1).Split('|')) {
							// The parameter found may come from the norm's layer; it counts as
							// changed when its name equals the name of a changed element-level
							// parameter.
							NormsParameter parameter = FindUserParameter(paramName, norm.LayerId);
							if (parameter != null && changedParamsName.FindIndex(p => p == parameter.Name) >= 0) {
								return true;
							}
						}
					}
				}

				// Changed parameters that no formula refers to do not force recalculation.
				return false;
			}
		}

		/// <summary>
		/// isAdded sets IsNewlyAdded, which keeps NeedToResetNorms from firing just because the
		/// element has no norms yet.
		/// </summary>
		public NormsElement(bool isAdded = false)
		{
			IsNewlyAdded = isAdded;
		}

		/// <summary>
		/// Throws when the entity is null, its schema GUID maps to no known version, or the schema
		/// cannot be obtained.
		/// </summary>
		public NormsElement(Entity entity)
		{
			if (!UpdateFromExtensibleStorage(entity))
			{
				throw new Exception("Attempt to create NormsElement from invalid entity");
			}
		}

		/// <summary>
		/// Перевожу элемент в "исключённые из расчёта", исключая расчет по слоям.
		/// </summary>
		public void SetAsIgnoredElement()
		{
			// Calling again on an element that is already ignored is a no-op.
			if (IsIgnored)
			{
				return;
			}
			// With layers present, element-level norms (LayerId below zero) are dropped and
			// per-layer norms kept, then the marker norm is appended. When layer norms remain,
			// Norms has more than one entry, so IsIgnored reports false.
			if (HasNorms && HasLayers)
			{
				IEnumerable<NormModel> ignoredNorms = Norms.Where(n => n.LayerId < 0);

				if (ignoredNorms.Count() > 0)
				{
					Norms = Norms.Except(ignoredNorms).ToList();
				}

				Norms.Add(NormModel.CreateIgnoredElementNorm());
			}
			else
			{
				// Without norms or layers, every existing norm is replaced by the single marker.
				Norms = new List<NormModel>() { NormModel.CreateIgnoredElementNorm() };
			}
		}

		/// <summary>
		/// Layers, Params and StringParams are kept. Norms and proxy chunks are cleared only when
		/// HasNorms is true, and Colors is always reset to zero.
		/// </summary>
		public void RemoveNorms(bool removeEstimateNo)
		{
			if (HasNorms)
			{
				Norms = new List<NormModel>();
				SubElementsNorms = new List<string>();
			}

			if (removeEstimateNo)
			{
				EstimateNo = string.Empty;
			}

			Colors = 0;
		}

		/// <summary>
		/// Returns null when no schema can be obtained; otherwise a new entity filled with the
		/// current-version schema.
		/// </summary>
		public Entity CreateExtensibleStorage() {
			Schema schema = GetOrCreateSchema();
			if (schema == null) {
				return null;
			}
			Entity entity = new Entity(schema);
			UpdateExtensibleStorage(entity);
			return entity;
		}

		/// <summary>
		/// Each child type's current schema is fetched or built before its list is written, even
		/// when that list is null. A null list leaves that field of the entity as it was.
		/// </summary>
		public void UpdateExtensibleStorage(Entity entity) {
			Schema schema = GetOrCreateSchema();
			if (schema == null) {
				return;
			}
			Field parentElementIdField = schema.GetField("ParentElementId");
			entity.Set(parentElementIdField, ParentElementId);
			NormModel.GetOrCreateSchema(-1);
			if (Norms != null)
			{
				Field normsField = schema.GetField("Norms");
				entity.Set<IList<Entity>>(normsField, Norms.Select((NormModel e) => e.CreateExtensibleStorage()).ToList());
			}
			NormsParameter.GetOrCreateSchema(-1);
			if (Params != null)
			{
				Field paramsField = schema.GetField("Params");
				entity.Set<IList<Entity>>(paramsField, Params.Select((NormsParameter e) => e.CreateExtensibleStorage()).ToList());
			}
			NormsStringParameter.GetOrCreateSchema(-1);
			if (StringParams != null)
			{
				Field stringParamsField = schema.GetField("StringParams");
				entity.Set<IList<Entity>>(stringParamsField, StringParams.Select((NormsStringParameter e) => e.CreateExtensibleStorage()).ToList());
			}
			NormsElementLayer.GetOrCreateSchema(-1);
			if (Layers != null)
			{
				Field layersField = schema.GetField("Layers");
				entity.Set<IList<Entity>>(layersField, Layers.Select((NormsElementLayer e) => e.CreateExtensibleStorage()).ToList());
			}
			Field estimateNoField = schema.GetField("EstimateNo");
			entity.Set(estimateNoField, EstimateNo);
			Field colorsField = schema.GetField("Colors");
			entity.Set(colorsField, Colors);
			if (SubElementsNorms != null)
			{
				Field subElementsNormsField = schema.GetField("SubElementsNorms");
				entity.Set(subElementsNormsField, SubElementsNorms);
			}
			Field isExportedField = schema.GetField("IsExported");
			entity.Set(isExportedField, IsExported);
			Field isChangedField = schema.GetField("IsChanged");
			entity.Set(isChangedField, IsChanged);
			Field isUpdatedField = schema.GetField("IsUpdated");
			entity.Set(isUpdatedField, IsUpdated);
			Field isNewlyAddedField = schema.GetField("IsNewlyAdded");
			entity.Set(isNewlyAddedField, IsNewlyAdded);
		}

		/// <summary>
		/// Returns false for a null entity, a schema GUID with no known version, or a missing
		/// schema; the object may then be only partly filled.
		/// </summary>
		public bool UpdateFromExtensibleStorage(Entity entity) {
			if (entity == null) {
				return false;
			}
			int version = NormsSchemaRepository.GetVersion(GetType(), entity.SchemaGUID);
			if (version < 0) {
				return false;
			}
			Schema schema = GetOrCreateSchema(version);
			if (schema == null) {
				return false;
			}
			ParentElementId = entity.Get<string>(schema.GetField("ParentElementId"));
			// Norms are sorted by Number on load, whatever order they were stored in.
			Norms = (from e in entity.Get<IList<Entity>>(schema.GetField("Norms"))
			         select new NormModel(e) into m
			         orderby m.Number
			         select m).ToList();
			Params = entity.Get<IList<Entity>>(schema.GetField("Params")).Select((Entity e) => new NormsParameter(e)).ToList();
			Layers = entity.Get<IList<Entity>>(schema.GetField("Layers")).Select((Entity e) => new NormsElementLayer(e)).ToList();
			// Writing the backing field skips the IsExported setter, so loading an exported
			// element does not clear the stored IsChanged.
			_isExported = entity.Get<bool>(schema.GetField("IsExported"));
			IsChanged = entity.Get<bool>(schema.GetField("IsChanged"));
			// Runs the IsUpdated setter, which re-stamps error text on the norms loaded just
			// above; it must stay after the Norms assignment.
			IsUpdated = entity.Get<bool>(schema.GetField("IsUpdated"));
			IsNewlyAdded = entity.Get<bool>(schema.GetField("IsNewlyAdded"));
			// Fields added in later versions are read only when the version has them; older
			// entities keep the defaults. Example: a version 8 entity reads StringParams and
			// EstimateNo but leaves Colors at 0 and SubElementsNorms as an empty list.
			if (version > 3) {
				StringParams = entity.Get<IList<Entity>>(schema.GetField("StringParams")).Select((Entity e) => new NormsStringParameter(e)).ToList();
			}
			if (version > 7) {
				EstimateNo = entity.Get<string>(schema.GetField("EstimateNo"));
			}
			if (version > 9) {
				Colors = entity.Get<int>(schema.GetField("Colors"));
			}
			if (version > 13) {
				SubElementsNorms = entity.Get<IList<string>>(schema.GetField("SubElementsNorms"));
			}
			return true;
		}

		/// <summary>
		/// A negative version means the current one. An existing schema is returned as is;
		/// otherwise one is built whose version thresholds (above 3, 7, 9 and 13) match those used
		/// when reading. Anyone may read it, but only the vendor set here may write it.
		/// </summary>
		public static Schema GetOrCreateSchema(int version = -1) {
			if (version < 0) {
				version = NormsSchemaRepository.CurrentVersion;
			}
			Schema schema = NormsSchemaRepository.GetSchema(version);
			if (schema == null) {
				SchemaBuilder schemaBuilder = new SchemaBuilder(NormsSchemaRepository.GetSchemaGuid(typeof(NormsElement), version));
				schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
				schemaBuilder.SetWriteAccessLevel(AccessLevel.Vendor);
				schemaBuilder.SetVendorId("VALBEVEL");
				schemaBuilder.SetSchemaName("NormElement");
				schemaBuilder.AddSimpleField("ParentElementId", typeof(string)).SetDocumentation("Id элемента");
				FieldBuilder normsField = schemaBuilder.AddArrayField("Norms", typeof(Entity));
				normsField.SetSubSchemaGUID(NormsSchemaRepository.GetSchemaGuid(typeof(NormModel), version));
				normsField.SetDocumentation("Сметные нормы");
				FieldBuilder paramsField = schemaBuilder.AddArrayField("Params", typeof(Entity));
				paramsField.SetSubSchemaGUID(NormsSchemaRepository.GetSchemaGuid(typeof(NormsParameter), version));
				paramsField.SetDocumentation("Пользовательские параметры");
				FieldBuilder layersField = schemaBuilder.AddArrayField("Layers", typeof(Entity));
				layersField.SetSubSchemaGUID(NormsSchemaRepository.GetSchemaGuid(typeof(NormsElementLayer), version));
				layersField.SetDocumentation("Слои");
				schemaBuilder.AddSimpleField("IsExported", typeof(bool)).SetDocumentation("Признак экспорта элемента в сметную программу");
				schemaBuilder.AddSimpleField("IsChanged", typeof(bool)).SetDocumentation("Признак изменнённой сметной нормы");
				schemaBuilder.AddSimpleField("IsUpdated", typeof(bool)).SetDocumentation("Признак того, что элемент был изменён в среде Revit");
				schemaBuilder.AddSimpleField("IsNewlyAdded", typeof(bool)).SetDocumentation("Признак добавленного элемента");
				if (version > 3) {
					FieldBuilder stringParamsField = schemaBuilder.AddArrayField("StringParams", typeof(Entity));
					stringParamsField.SetSubSchemaGUID(NormsSchemaRepository.GetSchemaGuid(typeof(NormsStringParameter), version));
					stringParamsField.SetDocumentation("Пользовательские параметры (строковые)");
				}
				if (version > 7) {
					schemaBuilder.AddSimpleField("EstimateNo", typeof(string)).SetDocumentation("Смета №");
				}
				if (version > 9) {
					schemaBuilder.AddSimpleField("Colors", typeof(int)).SetDocumentation("Colors");
				}
				if (version > 13) {
					schemaBuilder
						.AddArrayField("SubElementsNorms", typeof(string))
						.SetDocumentation("SubElementsNorms");
				}
				schema = schemaBuilder.Finish();
			}
			return schema;
		}

		/// <summary>
		/// XOR of ParentElementId and three list hashes; ParentElementId must not be null.
		/// </summary>
		public override int GetHashCode() {
			return ParentElementId.GetHashCode() ^ Layers.GetListElementsHashCode() ^ Norms.GetListElementsHashCode() ^ Params.GetListElementsHashCode();
		}

		/// <summary>
		/// Exact type comparison, so an instance of a derived class never equals a base instance.
		/// </summary>
		public override bool Equals(object obj) {
			if (this == obj) {
				return true;
			}
			if (obj == null) {
				return false;
			}
			if (GetType() != obj.GetType()) {
				return false;
			}
			return CheckEquality(this, (NormsElement)obj);
		}

		/// <summary>
		/// Поиск пользовательского параметра, в формуле которого указана переменная для расчёта математики,
		/// в Params, или в Layers[LayerId].Params
		/// </summary>
		public NormsParameter FindUserParameter(string paramName, int layerId) {
			// Returns null whenever Params is null, even if a layer holds the name. A layerId
			// below zero skips layers. Layer lookup ignores case under the current culture, while
			// the element-level lookup is case-sensitive: "length" finds a layer parameter
			// "Length" but only an element parameter named exactly "length".
			if (string.IsNullOrWhiteSpace(paramName) || Params == null) {
				return null;
			}
			if (layerId >= 0) {
				var layer = Layers.FirstOrDefault(l => l.LayerId == layerId);
				if (layer != null) {
					NormsParameter layerParam = layer.Params.FirstOrDefault(p => p.Name.Equals(paramName, StringComparison.CurrentCultureIgnoreCase));
					if (layerParam != null) {
						return layerParam;
					}
				}
			}
			return Params.FirstOrDefault(p => p.Name == paramName);
		}


		/// <summary>
		/// Поиск переменных в формуле 
		/// </summary>
		private List<string> FindParamsInFormula(string formulaString) {
			// Returns each brace group with its braces. Scanning resumes after each '}', and an
			// unclosed '{' ends it. Example: "2*{A}+{B|C}" gives "{A}" and "{B|C}"; "{a{b}" gives
			// "{a{b}".
			List<string> findedParamsString = new List<string>();
			int index = 0;

			while (true) {
				int openIndex = formulaString.IndexOf('{', index);
				if (openIndex < 0) {
					break;
				}
				int closeIndex = formulaString.IndexOf('}', openIndex);
				if (closeIndex < 0) {
					break;
				}
				index = closeIndex + 1;
				findedParamsString.Add(formulaString.Substring(openIndex, index - openIndex));
			}

			return findedParamsString;
		}


		/// <summary>
		/// Метод не участвует в выгрузке данных!
		/// </summary>
		public NormsElementProxyEx GetNormsElementProxy() {
			// Joins the chunks in order and deserializes the XML. An empty or whitespace result, a
			// null list, or any exception logged below all return null.
			if (SubElementsNorms == null || SubElementsNorms.Count == 0) {
				return null;
			}
			try {
				StringBuilder sb = new StringBuilder();
				foreach (string s in SubElementsNorms) {
					sb.Append(s);
				}
				string xml = sb.ToString();
				if (!string.IsNullOrWhiteSpace(xml)) {
					List<NormsElementProxy> proxies =
						XmlUtils.DeserializeFromXml<List<NormsElementProxy>>(xml);
					if (proxies != null) {
						return new NormsElementProxyEx(proxies);
					}
				}
			}
			catch (Exception exc) {
				Logger.ErrorException(nameof(GetNormsElementProxy), exc);
			}

			return null;
		}

		public bool SaveNormsElementProxy(List<NormsElementProxy> norms) {
			try {
				List<string> xmlChunks = new List<string>();

				string xml =
					norms != null && norms.Count > 0
						? XmlUtils.SerializeToXml(norms)
						: string.Empty;

				if (!string.IsNullOrEmpty(xml))
				{
					// Example: 250000 characters give 3 chunks of 100000, 100000 and 50000. An
					// exact multiple such as 200000 also gives 3, the last one empty, which
					// joining ignores.
					int chunkCount = xml.Length / XML_CHUNK_LENGTH + 1;
					int lastChunckLength = xml.Length % XML_CHUNK_LENGTH;

					for (int i = 0; i < chunkCount; i++)
					{
						xmlChunks.Add(xml.Substring(XML_CHUNK_LENGTH * i,
							i == chunkCount - 1 ? lastChunckLength : XML_CHUNK_LENGTH));
					}
				}
				// Null or empty input leaves an empty list, so HasProxyNorms becomes false. On an
				// exception the previous chunks stay and false is returned.
				SubElementsNorms = xmlChunks;
			}
			catch (Exception e)
			{
				Logger.ErrorException("Ошибка сохранения норм в элементе", e);
				return false;
			}
			return true;
		}

		#region

		/// <summary>
		/// Проверка на равенство свойств объекта NormsElement
		/// </summary>
		protected static bool CheckEquality(NormsElement first, NormsElement second) {
			// The flags and Colors are not compared, and GetHashCode leaves out StringParams and
			// EstimateNo as well. EstimateNo is compared ignoring case.
			if(first.ParentElementId != second.ParentElementId) {
				return false;
			}
			// Lists are compared in order of Layers, Norms, Params, StringParams, then EstimateNo
			// and the proxy chunks; the first mismatch stops the check.
			return first.Layers.CheckListsEquality(second.Layers)
				   && first.Norms.CheckListsEquality(second.Norms)
				   && first.Params.CheckListsEquality(second.Params)
				   && first.StringParams.CheckListsEquality(second.StringParams)
				   && string.Equals(first.EstimateNo, second.EstimateNo, StringComparison.CurrentCultureIgnoreCase)
				   && first.SubElementsNorms.CheckListsEquality(second.SubElementsNorms);
		}

		#endregion
	}
}
