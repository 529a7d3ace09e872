/*
 * Exports Revit schedules into an XML "Specifications" section, one "Specification" node per
 * schedule holding its columns and its rows as cell text. CreateSpecificationsSection opens a
 * transaction group. For each schedule, PrepareSchedule makes it itemized and headerless and gives
 * it a Guid field. CreateScheduleSection then writes the columns, which may also unhide grouping
 * fields and change number formats, and after that the rows. These model edits only shape the cell
 * text: the group is rolled back at the end, so only the XML keeps the result.
 */
using Autodesk.Revit.DB;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Utils;
using Valbevel.RalraVia.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace Valbevel.RalraVia.XmlInterop
{
    public static class SpecToXmlExporter
    {
        /// <summary>
        /// The counter rises by 10 per exported schedule and goes to the optional dialog; because
        /// it is passed by ref, the caller sees where it stopped. Cancelling is checked after each
        /// schedule, so the schedule in progress is still written.
        /// </summary>
        public static void CreateSpecificationsSection(Document doc, List<ViewSchedule> viewSchedules,
                                                       XmlNode rootNode, ref int counter, ProgressDialog progressDialog = null)
        {
            XmlNode? specsNode = rootNode.AddNode("Specifications");

            using (TransactionGroup transGroup = new TransactionGroup(doc))
            {
                // Every transaction below runs inside this group, and the finally block rolls the
                // group back. That undoes the parameter, the fields, the itemizing and the format
                // changes even when the export succeeds.
                transGroup.Start();
                try
                {
                    // The Guid project parameter is created once for the whole batch. An exception
                    // from it or from PrepareSchedule ends the loop, and the section keeps the
                    // schedules already written.
                    Guid paramGuid = doc.CreateNewProjectParameterT("Guid", GroupTypeId.Text);

                    foreach (ViewSchedule? schedule in viewSchedules)
                    {
                        if (!PrepareSchedule(schedule, paramGuid))
                            continue;

                        CreateScheduleSection(schedule, specsNode, doc);

                        progressDialog?.UpdateStatus("Импорт спецификаций...", counter += 10);

                        if (progressDialog?.ProcessCancelled == true)
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Debug("Failed to create specification section: " + ex.Message + "\n" + ex.StackTrace);
                }
                finally
                {
                    // Rolling back instead of committing leaves the model as it was; the XML nodes
                    // already added are unaffected.
                    transGroup.RollBack();
                }
            }
        }

        /// <summary>
        /// Returns false, skipping the schedule, when the body has at most one row while headers
        /// are shown, that is, nothing below the header row. With headers hidden, even a single row
        /// counts as data. For every other schedule the body is turned into one row per element,
        /// with no header row and with a Guid column.
        /// </summary>
        private static bool PrepareSchedule(ViewSchedule schedule, Guid paramGuid)
        {
            if (schedule.GetTableData().GetSectionData(SectionType.Body).NumberOfRows <= 1
                && schedule.Definition.ShowHeaders)
                return false;

            // created tells whether the Guid field still has to be added to the definition, which
            // happens only in the transaction below.
            schedule.SetGuidField(paramGuid);
            bool created;
            // The transaction runs when the Guid field is newly created or the headers are shown;
            // an existing field in a schedule without headers leaves the layout as it is.
            var guidField = schedule.AddFieldToSchedule("Guid", out created);

            if (created || schedule.Definition.ShowHeaders)
            {
                using (Transaction trans = new Transaction(schedule.Document, "AddField"))
                {
                    trans.Start();

                    if (!schedule.Definition.IsItemized)
                    {
                        schedule.Definition.IsItemized = true;
                    }

                    if (schedule.Definition.ShowHeaders)
                    {
                        schedule.Definition.ShowHeaders = false;
                    }

                    if (created)
                        schedule.Definition.AddField(guidField);
                    trans.Commit();
                }

                // RefreshData makes the table data reflect the itemizing and the removed headers
                // before columns and rows are read from it.
                schedule.RefreshData();
            }

            return true;
        }

        public static void CreateScheduleSection(ViewSchedule schedule, XmlNode rootNode, Document doc)
        {
            XmlNode? specNode = null;
            try
            {
                // The column step edits the definition (sort/group settings, format options,
                // hidden flags), so both steps share one transaction. Columns come first so the
                // rows are read after these edits.
                using (Transaction trans = new Transaction(doc, "CollectData"))
                {
                    trans.Start();
                    specNode = rootNode.AddNode("Specification");
                    specNode.AddAttribute("Name", schedule.Name);

                    CreateSpecColumnsSection(doc, schedule, specNode);
                    CreateSpecRowsSection(specNode, schedule);

                    trans.Commit();
                }

            }
            catch (Exception ex)
            {
                // A partly filled Specification node is not left in the export.
                if (specNode != null)
                    rootNode.RemoveChild(specNode);
                Logger.Debug($"Failed to create specification node for {schedule?.Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Turns off the blank line and the footer of every sort/group field, so no separator or
        /// subtotal rows sit between element rows. Returns the field ids in sort order; a field's
        /// position in this list plus one becomes its Group number.
        /// </summary>
        private static List<ScheduleFieldId> AdjustSortGroupFields(ViewSchedule schedule)
        {
            var sortGroupFields = schedule.Definition.GetSortGroupFields();
            foreach (var sortGroupField in sortGroupFields)
            {
                sortGroupField.ShowBlankLine = false;
                sortGroupField.ShowFooter = false;
            }
            // The objects from GetSortGroupFields are copies, so the changes only apply once the
            // list is set back.
            schedule.Definition.SetSortGroupFields(sortGroupFields);

            return sortGroupFields.Select(f => f.FieldId).ToList();
        }

        private static List<int> GetColumnsWidthInPixels(ViewSchedule schedule)
        {
            var bodySectionData = schedule.GetTableData().GetSectionData(SectionType.Body);

            List<int> widths = new List<int>();
            for (int i = 0; i < bodySectionData.NumberOfColumns; i++)
            {
                widths.Add(bodySectionData.GetColumnWidthInPixels(i));
            }

            return widths;
        }

        /// <summary>
        /// Writes one Column node per exported field, meaning a visible field or a hidden field
        /// that groups the schedule; Number counts exported columns from 1. Example: A visible, B
        /// hidden and first grouping field, C visible gives measured widths [wA, wC]. The columns
        /// become A (1, wA), B (2, width 0, Group 1, Hidden 1) and C (3, wC).
        /// </summary>
        private static void CreateSpecColumnsSection(Document doc, ViewSchedule schedule, XmlNode specNode)
        {
            XmlNode? columnsNode = specNode.AddNode("Columns");

            var sortGroupFieldIds = AdjustSortGroupFields(schedule);
            List<int> columnsWidthInPixels = GetColumnsWidthInPixels(schedule);

            int fieldCount = schedule.Definition.GetFieldCount();
            int revitColumnIndex = 1;
            int measuredColumnIndex = 0;
            for (int i = 0; i < fieldCount; i++)
            {
                ScheduleField field = schedule.Definition.GetField(i);
                int groupIndex = sortGroupFieldIds.IndexOf(field.FieldId);
                if (field.IsHidden && groupIndex < 0)
                    continue;

                XmlNode? colNode = columnsNode.AddNode("Column");
                colNode.AddAttribute("Number", revitColumnIndex);

                // A blank heading falls back to the field name; this name is also what marks the
                // Guid column below.
                string colName = PostProcessTextForSpec(string.IsNullOrWhiteSpace(field.ColumnHeading) ? field.GetName() : field.ColumnHeading);
                colNode.AddAttribute("Name", colName);

                if (colName == "Guid")
                {
                    colNode.AddAttribute("Type", "Guid");
                }
                else
                {
                    // This call may change the field's format options, which alters the cell text
                    // later read by CreateSpecRowsSection; its result also decides the Type and
                    // Unit written here.
                    FormatOptions formatOptions = CreateFormatOptionsForScheduleField(doc, field);

                    GetUnitsInfoFromScheduleField(field, formatOptions, out string unitType, out string unit);
                    colNode.AddAttribute("Type", unitType);
                    colNode.AddAttribute("Unit", unit);
                }

                if (field.DisplayType == ScheduleFieldDisplayType.Totals)
                {
                    colNode.AddAttribute("Sum", 1);
                }

                // Widths were measured while hidden grouping fields were still hidden, so they are
                // looked up by the position among the columns visible then; a hidden grouping
                // column, or one beyond the measured widths, gets 0.
                int width = !field.IsHidden && measuredColumnIndex < columnsWidthInPixels.Count
                            ? columnsWidthInPixels[measuredColumnIndex++] : 0;
                colNode.AddAttribute("Width", width);

                if (groupIndex >= 0)
                {
                    colNode.AddAttribute("Group", groupIndex + 1);
                    if (field.IsHidden)
                    {
                        colNode.AddAttribute("Hidden", 1);
                        // Unhiding puts the field's values into a body column for the row export;
                        // CreateSpecRowsSection counts this field as a column either way.
                        field.IsHidden = false;

                        // Sort/group fields are copies; the change takes effect when set back.
                        var groupFields = schedule.Definition.GetSortGroupFields();
                        if (groupFields[groupIndex].ShowHeader)
                        {
                            colNode.AddAttribute("Header", 1);
                            groupFields[groupIndex].ShowHeader = false;
                            schedule.Definition.SetSortGroupFields(groupFields);
                        }
                    }
                }

                revitColumnIndex++;
            }
        }

        /// <summary>
        /// When the field follows the default, the document's options for its spec are used
        /// instead, unless the spec is empty. Options that are then not default get accuracy 1E-12
        /// where valid and no digit grouping, and are stored on the field, so numbers are written
        /// at full precision without group separators. Example: a length field on default takes the
        /// project's length options, set to 1E-12.
        /// </summary>
        private static FormatOptions CreateFormatOptionsForScheduleField(Document doc, ScheduleField field)
        {
            FormatOptions result = field.GetFormatOptions();
            if (result.UseDefault)
            {
                ForgeTypeId? unitType = field.GetSpecTypeId();

                if (!unitType.Empty())
                {
                    result = doc.GetUnits().GetFormatOptions(unitType);
                }
            }

            if (!result.UseDefault)
            {
                if (result.IsValidAccuracy(1E-12))
                {
                    result.Accuracy = 1E-12;
                }
                result.UseDigitGrouping = false;
                field.SetFormatOptions(result);
            }

            return result;
        }

        /// <summary>
        /// Writes one Row node per body row, with Number counting from 0 and the texts of all
        /// exported columns joined by "¦" in Value. fieldIndexMap uses the same filter as
        /// CreateSpecColumnsSection, so the values line up with the Column nodes. Example: texts
        /// "a", "" and "c" give "a¦¦c".
        /// </summary>
        private static void CreateSpecRowsSection(XmlNode specNode, ViewSchedule schedule)
        {
            XmlNode? rowsNode = specNode.AddNode("Rows");
            int rowCount = schedule.GetTableData().GetSectionData(SectionType.Body).NumberOfRows;
            Dictionary<int, int> fieldIndexMap = new Dictionary<int, int>();
            int columnIndex = 0;
            List<ScheduleFieldId> sortGroupFieldIds = schedule.Definition.GetSortGroupFields().Select(f => f.FieldId).ToList();
            for (int i = 0; i < schedule.Definition.GetFieldCount(); i++)
            {
                ScheduleField? field = schedule.Definition.GetField(i);
                int groupIndex = sortGroupFieldIds.IndexOf(field.FieldId);
                if (field.IsHidden && groupIndex < 0)
                    continue;

                fieldIndexMap[i] = columnIndex;
                columnIndex++;
            }

            for (int i = 0; i < rowCount; i++)
            {
                XmlNode? rowNode = rowsNode.AddNode("Row");
                rowNode.AddAttribute("Number", i);

                StringBuilder sb = new StringBuilder();

                for (int j = 0; j < schedule.Definition.GetFieldCount(); j++)
                {
                    if (fieldIndexMap.ContainsKey(j))
                    {
                        int mappedColumnIndex = fieldIndexMap[j];
                        string text = schedule.GetCellText(SectionType.Body, i, mappedColumnIndex);
                        sb.Append(text);
                        // The separator is skipped only after the last exported column.
                        if (mappedColumnIndex != columnIndex - 1)
                        {
                            sb.Append("¦");
                        }
                    }
                }

                rowNode.AddAttribute("Value", PostProcessTextForSpec(sb.ToString()));
            }
        }

        /// <summary>
        /// Non-default options take the type from the field's spec and the unit from the options.
        /// On default options the unit stays empty and the type is "Text" for fields that cannot be
        /// totalled; otherwise it is the spec's type string, or "Number" when the spec is empty.
        /// </summary>
        private static void GetUnitsInfoFromScheduleField(ScheduleField field, FormatOptions formatOptions,
                                                          out string unitType, out string unit)
        {
            unit = string.Empty;
            if (!formatOptions.UseDefault)
            {
                unitType = field.GetSpecTypeId().ConvertSpecTypeIdToTypeString();
                unit = formatOptions.GetUnitTypeId().ConvertUnitTypeToString();
            }
            else
            {
                if (field.CanTotal())
                {
                    ForgeTypeId fieldSpecTypeId = field.GetSpecTypeId();
                    unitType = fieldSpecTypeId.Empty() ? "Number" : fieldSpecTypeId.ConvertSpecTypeIdToTypeString();
                }
                else
                {
                    unitType = "Text";
                }
            }
        }

        /// <summary>
        /// Null or empty text comes back unchanged. Otherwise superscript ² and ³ become plain 2
        /// and 3 ("м²" becomes "м2") and each CRLF becomes a space, while a lone LF is kept.
        /// </summary>
        private static string PostProcessTextForSpec(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            return text.Replace("²", "2")
                .Replace("³", "3")
                .Replace("\r\n", " ");
        }
    }
}
