// Stand-in for the host's API (in-memory): shared parameter files and definitions, parameter
// bindings of a document, the creation helpers of the application.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB
{
    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType)
        {
            Name = name;
            Type = dataType;
        }

        public string Name { get; }

        public ForgeTypeId Type { get; }

        public Guid GUID { get; set; } = Guid.NewGuid();
    }

    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, ForgeTypeId dataType, Guid guid) : base(name, dataType)
        {
            GUID = guid;
        }

        public Guid GUID { get; }
    }

    /// <summary>
    /// A shared parameter file: one line per definition, "group\tname\tguid\tdata type".
    /// </summary>
    public class DefinitionFile
    {
        internal DefinitionFile(string fileName)
        {
            Filename = fileName;
        }

        public string Filename { get; }

        public DefinitionGroups Groups => new DefinitionGroups(this);
    }

    public class DefinitionGroups
    {
        private readonly DefinitionFile _file;

        internal DefinitionGroups(DefinitionFile file)
        {
            _file = file;
        }

        public DefinitionGroup Create(string name)
        {
            return new DefinitionGroup(_file, name);
        }
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(DefinitionFile file, string name)
        {
            Name = name;
            Definitions = new Definitions(file, name);
        }

        public string Name { get; }

        public Definitions Definitions { get; }
    }

    public class Definitions
    {
        private readonly DefinitionFile _file;
        private readonly string _groupName;

        internal Definitions(DefinitionFile file, string groupName)
        {
            _file = file;
            _groupName = groupName;
        }

        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            // Appends one tab-separated line per definition, whereas Revit's shared parameter file
            // is laid out in *META, *GROUP and *PARAM sections, so files written here do not
            // follow its format.
            File.AppendAllLines(_file.Filename, new[] { $"{_groupName}\t{options.Name}\t{options.GUID}\t{options.Type.TypeId}" });
            return new ExternalDefinition(options.Name, options.Type, options.GUID);
        }
    }

    public abstract class Binding
    {
    }

    public class InstanceBinding : Binding
    {
        internal InstanceBinding(CategorySet categories)
        {
            Categories = categories;
        }

        public CategorySet Categories { get; }
    }

    /// <summary>
    /// Binding a shared definition makes a shared parameter element and gives every element of the
    /// bound categories the parameter, without a value.
    /// </summary>
    public class BindingMap
    {
        private readonly Document _document;

        internal BindingMap(Document document)
        {
            _document = document;
        }

        public bool Insert(Definition definition, Binding binding, ForgeTypeId groupTypeId)
        {
            _document.EnsureModifiable();
            // Any binding other than an instance binding gives false in this stub, while Revit
            // also accepts type bindings.
            if (!(definition is ExternalDefinition external) || !(binding is InstanceBinding instanceBinding))
            {
                return false;
            }

            // Each call adds a new shared parameter element, even for a definition that is already
            // bound, whereas Revit's Insert returns false for a definition it has already bound.
            var sharedParameter = _document.AddElementInternal(new SharedParameterElement(), null, external.Name);
            sharedParameter.GuidValue = external.GUID;
            sharedParameter.DataType = external.GetDataType();
            var categoryIds = instanceBinding.Categories.Cast<Category>().Select(c => c.Id).ToList();
            foreach (var element in _document.ElementsInternal.Where(e => e.Category != null && categoryIds.Contains(e.Category.Id)).ToList())
            {
                var parameter = element.AddParameter(sharedParameter, null);
                _document.NotifyModified(element, parameter.Id, () => element.RemoveParameterInternal(parameter));
            }
            return true;
        }
    }

    public partial class Document
    {
        public Autodesk.Revit.ApplicationServices.Application Application { get; internal set; }

        public BindingMap ParameterBindings => new BindingMap(this);
    }

    public partial class Category
    {
        public bool AllowsBoundParameters => CategoryType == CategoryType.Model;

        public bool HasMaterialQuantities => CategoryType == CategoryType.Model;
    }

    public partial class Element
    {
        internal void RemoveParameterInternal(Parameter parameter)
        {
            _parameters.Remove(parameter);
        }
    }
}

namespace Autodesk.Revit.Creation
{
    public class Application
    {
        public CategorySet NewCategorySet()
        {
            return new CategorySet();
        }

        public InstanceBinding NewInstanceBinding(CategorySet categorySet)
        {
            return new InstanceBinding(categorySet);
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public string SharedParametersFilename { get; set; }

        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();

        /// <summary>
        /// The file named by SharedParametersFilename, or null when none is set or it does not exist.
        /// </summary>
        public DefinitionFile OpenSharedParameterFile()
        {
            return string.IsNullOrEmpty(SharedParametersFilename) || !File.Exists(SharedParametersFilename)
                ? null
                : new DefinitionFile(SharedParametersFilename);
        }
    }
}
