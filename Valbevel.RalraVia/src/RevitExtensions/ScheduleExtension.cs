using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace Valbevel.RalraVia.RevitExtensions
{
    /// <summary>
    /// What the schedule export needs to tie each row to its element: a text project parameter
    /// holding the element's UniqueId, shown as a column.
    /// </summary>
    public static class ScheduleExtension
    {
        /// <summary>
        /// Creates a shared text parameter bound to every category that takes parameters, in its own
        /// transaction, and returns its GUID.
        /// </summary>
        public static Guid CreateNewProjectParameterT(this Document doc, string name, ForgeTypeId groupTypeId)
        {
            var app = doc.Application;
            var originalFile = app.SharedParametersFilename;
            var tempFile = Path.GetTempFileName();
            try
            {
                app.SharedParametersFilename = tempFile;
                var definition = (ExternalDefinition)app.OpenSharedParameterFile().Groups.Create(name).Definitions
                    .Create(new ExternalDefinitionCreationOptions(name, SpecTypeId.String.Text));

                var categories = app.Create.NewCategorySet();
                foreach (Category category in doc.Settings.Categories)
                {
                    if (category.AllowsBoundParameters)
                    {
                        categories.Insert(category);
                    }
                }

                using (var transaction = new Transaction(doc, "CreateProjectParameter"))
                {
                    transaction.Start();
                    doc.ParameterBindings.Insert(definition, app.Create.NewInstanceBinding(categories), groupTypeId);
                    transaction.Commit();
                }

                return definition.GUID;
            }
            finally
            {
                app.SharedParametersFilename = originalFile;
                File.Delete(tempFile);
            }
        }

        /// <summary>
        /// Writes each element's UniqueId into the parameter of that GUID, for the elements the
        /// schedule lists.
        /// </summary>
        public static void SetGuidField(this ViewSchedule schedule, Guid paramGuid)
        {
            using (var transaction = new Transaction(schedule.Document, "SetGuidField"))
            {
                transaction.Start();
                foreach (Element element in new FilteredElementCollector(schedule.Document, schedule.Id))
                {
                    element.get_Parameter(paramGuid)?.Set(element.UniqueId);
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// The schedulable field of that name; created tells whether the schedule does not show it
        /// yet, so that the caller adds it.
        /// </summary>
        public static SchedulableField AddFieldToSchedule(this ViewSchedule schedule, string fieldName, out bool created)
        {
            var definition = schedule.Definition;
            created = Enumerable.Range(0, definition.GetFieldCount()).All(i => definition.GetField(i).GetName() != fieldName);
            return definition.GetSchedulableFields().FirstOrDefault(field => field.GetName(schedule.Document) == fieldName);
        }
    }
}
