// Stand-in setup - NOT part of the host's API.
// The host gives add-ins no way to build documents, elements, categories or parameters, nor to
// start its UI. Tests and examples build a small in-memory host with the members in this file,
// and nothing else here is meant for the add-in's own code.
//
// Values of double parameters and of lengths (level elevation, layer width) are in the stand-in's
// internal units: feet, square feet, cubic feet, kilograms, watts.
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        private readonly Dictionary<string, ElementId> _projectParameterIds = new Dictionary<string, ElementId>();

        /// <summary>
        /// An empty project: the named built-in categories, the project information element (id -16).
        /// </summary>
        public Document(string title, string pathName = "")
        {
            Title = title;
            PathName = pathName ?? string.Empty;
            Phases = new PhaseArray(this);
            foreach (var category in LabelUtils.LabelledCategories)
            {
                Settings.Categories.Add(new Category(this, new ElementId((long)category), LabelUtils.GetLabelFor(category), null));
            }
            ProjectInformation = AddElementWithId(new ProjectInfo(), ProjectInformationId, null, "Сведения о проекте");
        }

        /// <summary>
        /// A category with a built-in id of one's own (e.g. a number the add-in states).
        /// </summary>
        public Category AddCategory(BuiltInCategory id, string name)
        {
            var category = new Category(this, new ElementId((long)id), name, null);
            Settings.Categories.Add(category);
            return category;
        }

        /// <summary>
        /// A subcategory, with a new (positive, not built-in) id.
        /// </summary>
        public Category AddSubcategory(Category parent, string name)
        {
            var category = new Category(this, new ElementId(_nextId++), name, parent);
            Settings.Categories.Add(category);
            return category;
        }

        /// <summary>
        /// An element of the class T (Element itself, FamilyInstance, Wall, ...).
        /// BuiltInCategory.INVALID, or a category the document lacks, gives no category (add a
        /// category of one's own first with AddCategory). With a type, the element gets the type
        /// parameter (and the family parameter, when the type has a family name). Inside an open
        /// transaction this counts as an addition.
        /// </summary>
        public T AddElement<T>(BuiltInCategory category, string name, ElementType type = null) where T : Element
        {
            var element = AddElementInternal((T)Activator.CreateInstance(typeof(T), true), CategoryFor(category), name);
            if (type != null)
            {
                element.AddParameter(BuiltInParameter.ELEM_TYPE_PARAM, type.Id);
                var familyName = type.get_Parameter(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM)?.AsString();
                if (familyName != null)
                {
                    element.AddParameter(BuiltInParameter.ELEM_FAMILY_PARAM, familyName, isReadOnly: true);
                }
            }
            return element;
        }

        public Element AddElement(BuiltInCategory category, string name, ElementType type = null)
        {
            return AddElement<Element>(category, name, type);
        }

        /// <summary>
        /// An element type of the class T (ElementType or HostObjAttributes) with its type name and,
        /// when given, its family name as parameters.
        /// </summary>
        public T AddElementType<T>(BuiltInCategory category, string name, string familyName = null) where T : ElementType
        {
            var type = AddElementInternal((T)Activator.CreateInstance(typeof(T), true), CategoryFor(category), name);
            type.AddParameter(BuiltInParameter.SYMBOL_NAME_PARAM, name, isReadOnly: true);
            if (familyName != null)
            {
                type.AddParameter(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM, familyName, isReadOnly: true);
            }
            return type;
        }

        /// <summary>
        /// A level; the elevation in feet.
        /// </summary>
        public Level AddLevel(string name, double elevation)
        {
            var level = AddElementInternal(new Level(), CategoryFor(BuiltInCategory.OST_Levels), name);
            level.Elevation = elevation;
            return level;
        }

        public Material AddMaterial(string name)
        {
            var material = AddElementInternal(new Material(), null, name);
            material.AddParameter(BuiltInParameter.MATERIAL_NAME, name, isReadOnly: true);
            return material;
        }

        public View AddView(string name, ViewType viewType, bool isTemplate = false)
        {
            var view = AddElementInternal(new View(), CategoryFor(BuiltInCategory.OST_Views), name);
            view.ViewType = viewType;
            view.IsTemplate = isTemplate;
            return view;
        }

        /// <summary>
        /// A schedule of the elements of a category; add its fields with
        /// Definition.GetSchedulableFields() and Definition.AddField (inside a transaction).
        /// </summary>
        public ViewSchedule AddSchedule(string name, BuiltInCategory category)
        {
            var schedule = AddElementInternal(new ViewSchedule(), CategoryFor(BuiltInCategory.OST_Schedules), name);
            schedule.Definition.CategoryId = new ElementId((long)category);
            return schedule;
        }

        public void SetActiveView(View view)
        {
            ActiveView = view;
        }

        /// <summary>
        /// An instance of a linked document.
        /// </summary>
        public RevitLinkInstance AddLink(Document linkDocument, string name)
        {
            var link = AddElementInternal(new RevitLinkInstance(), CategoryFor(BuiltInCategory.OST_RvtLinks), name);
            link.LinkDocument = linkDocument;
            return link;
        }

        internal ElementId ProjectParameterId(string name)
        {
            if (!_projectParameterIds.TryGetValue(name, out var id))
            {
                id = new ElementId(_nextId++);
                _projectParameterIds[name] = id;
            }
            return id;
        }

        private Category CategoryFor(BuiltInCategory category)
        {
            if (category == BuiltInCategory.INVALID)
            {
                return null;
            }
            return Category.GetCategory(this, category);
        }
    }

    public partial class Element
    {
        /// <summary>
        /// A project parameter (the same name has the same id on every element of the document).
        /// The storage type follows the value: string, double (internal units), int, bool (Yes/No),
        /// ElementId or Element. A null value needs a data type and makes a parameter with no value.
        /// </summary>
        public Parameter AddParameter(string name, object value, ForgeTypeId dataType = null, bool isReadOnly = false)
        {
            return AddParameterCore(new Definition(name, dataType ?? DefaultDataType(value)), Document.ProjectParameterId(name), value, isReadOnly, null);
        }

        /// <summary>
        /// A built-in parameter; its name is the host's label unless one is given.
        /// </summary>
        public Parameter AddParameter(BuiltInParameter parameterId, object value, ForgeTypeId dataType = null, bool isReadOnly = false, string name = null)
        {
            var definition = new Definition(name ?? LabelUtils.GetLabelFor(parameterId), dataType ?? DefaultDataType(value));
            return AddParameterCore(definition, new ElementId((long)parameterId), value, isReadOnly, null);
        }

        public Parameter AddParameter(SharedParameterElement sharedParameter, object value, bool isReadOnly = false)
        {
            var definition = new Definition(sharedParameter.Name, sharedParameter.DataType);
            return AddParameterCore(definition, sharedParameter.Id, value, isReadOnly, sharedParameter.GuidValue);
        }

        public void SetLevel(Level level)
        {
            LevelId = level?.Id ?? ElementId.InvalidElementId;
        }

        private Parameter AddParameterCore(Definition definition, ElementId id, object value, bool isReadOnly, Guid? sharedGuid)
        {
            var storageType = StorageTypeOf(value, definition.GetDataType());
            switch (value)
            {
                case bool flag:
                    value = flag ? 1 : 0;
                    break;
                case float single:
                    value = (double)single;
                    break;
                case Element element:
                    value = element.Id;
                    break;
            }
            return AddParameterInternal(new Parameter(this, definition, id, storageType, value, isReadOnly, sharedGuid));
        }

        private static StorageType StorageTypeOf(object value, ForgeTypeId dataType)
        {
            switch (value)
            {
                case string _:
                    return StorageType.String;
                case double _:
                case float _:
                    return StorageType.Double;
                case int _:
                case bool _:
                    return StorageType.Integer;
                case ElementId _:
                case Element _:
                    return StorageType.ElementId;
                case null:
                    if (dataType == SpecTypeId.Boolean.YesNo)
                    {
                        return StorageType.Integer;
                    }
                    if (dataType == SpecTypeId.Reference.Material)
                    {
                        return StorageType.ElementId;
                    }
                    return UnitTable.GetSpecDimension(dataType) != null ? StorageType.Double : StorageType.String;
                default:
                    throw new ArgumentException("A parameter value is a string, double, int, bool, ElementId or Element.", nameof(value));
            }
        }

        private static ForgeTypeId DefaultDataType(object value)
        {
            switch (value)
            {
                case string _:
                    return SpecTypeId.String.Text;
                case bool _:
                    return SpecTypeId.Boolean.YesNo;
                default:
                    return new ForgeTypeId();
            }
        }
    }

    public partial class HostObjAttributes
    {
        /// <summary>
        /// Adds a layer (width in feet) to the type's compound structure; layer ids count from 0.
        /// </summary>
        public CompoundStructureLayer AddLayer(double width, MaterialFunctionAssignment function, Material material)
        {
            var layers = _compoundStructure?.GetLayers() ?? new List<CompoundStructureLayer>();
            var layer = new CompoundStructureLayer(width, function, material?.Id ?? ElementId.InvalidElementId) { LayerId = layers.Count };
            layers.Add(layer);
            _compoundStructure = new CompoundStructure(layers);
            return layer;
        }
    }

    public partial class ScheduleField
    {
        public ScheduleField WithDisplayType(ScheduleFieldDisplayType displayType)
        {
            DisplayType = displayType;
            return this;
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public Application()
        {
        }
    }
}

namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
        /// <summary>
        /// The running application; the latest one made is the one external events run in.
        /// </summary>
        public UIApplication(Application application)
        {
            Application = application;
            Current = this;
        }

        /// <summary>
        /// Opens the document in the application (raising DocumentOpened the first time) and,
        /// unless told otherwise, makes it the active one.
        /// </summary>
        public UIDocument OpenDocument(DB.Document document, bool activate = true)
        {
            if (!Application.DocumentList.Contains(document))
            {
                Application.DocumentList.Add(document);
                document.Application = Application;
                Application.RaiseDocumentOpened(document);
            }
            var uiDocument = GetUIDocument(document);
            if (activate)
            {
                Activate(uiDocument);
            }
            return uiDocument;
        }
    }

    public partial class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application)
        {
            Application = application;
        }
    }

    public partial class UIControlledApplication
    {
        public UIControlledApplication(UIApplication uiApplication, DB.AddInId addInId = null)
        {
            _uiApplication = uiApplication;
            ControlledApplication = new ControlledApplication(uiApplication.Application);
            ActiveAddInId = addInId ?? new DB.AddInId(Guid.NewGuid());
        }
    }
}
