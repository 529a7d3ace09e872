// Stand-in for the host's API (in-memory): schedules - their definition (fields, sorting and
// grouping, itemizing, headers) and the table they show, built from the elements of the
// schedule's category.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum SectionType
    {
        /// <summary>
        /// Revit's SectionType also has Header, Summary, Footer and None; this stub has only the
        /// body section.
        /// </summary>
        Body
    }

    public enum ScheduleFieldDisplayType
    {
        Standard,
        Totals
    }

    public partial class ViewSchedule : View
    {
        internal ViewSchedule()
        {
            ViewType = ViewType.Schedule;
            Definition = new ScheduleDefinition(this);
        }

        public ScheduleDefinition Definition { get; }

        public bool IsTitleblockRevisionSchedule { get; internal set; }

        public TableData GetTableData()
        {
            return new TableData(this);
        }

        public string GetCellText(SectionType sectionType, int row, int column)
        {
            // The section type is ignored and the cell is always read from the body rows, unlike
            // Revit, which returns the text of the given section.
            return BuildBody()[row][column];
        }

        /// <summary>
        /// The table is built from the model whenever it is read, so there is nothing to refresh.
        /// </summary>
        public void RefreshData()
        {
        }

        internal override bool Shows(Element element)
        {
            return element.Category != null
                   && element.Category.Id == Definition.CategoryId
                   && !(element is ElementType);
        }

        /// <summary>
        /// The body rows: the headings (when shown), then the elements grouped by the sort/group
        /// fields with their group headers, footers and blank lines, one row per element when
        /// itemized, one row per group otherwise.
        /// </summary>
        internal List<string[]> BuildBody()
        {
            var fields = Definition.VisibleFields;
            var rows = new List<string[]>();
            if (Definition.ShowHeaders)
            {
                rows.Add(fields.Select(f => f.ColumnHeading).ToArray());
            }
            var elements = Document.ElementsInternal.Where(Shows).ToList();
            var sortGroupFields = Definition.GetSortGroupFields()
                                            .Where(s => Definition.FindField(s.FieldId) != null)
                                            .ToList();
            EmitRows(rows, fields, elements, sortGroupFields, 0);
            return rows;
        }

        private void EmitRows(List<string[]> rows, List<ScheduleField> fields, List<Element> elements,
                              List<ScheduleSortGroupField> sortGroupFields, int level)
        {
            if (level == sortGroupFields.Count)
            {
                if (Definition.IsItemized)
                {
                    rows.AddRange(elements.Select(e => fields.Select(f => f.CellText(e)).ToArray()));
                }
                else if (elements.Count > 0)
                {
                    rows.Add(fields.Select(f => f.GroupText(elements)).ToArray());
                }
                return;
            }
            var sortGroupField = sortGroupFields[level];
            var groupingField = Definition.FindField(sortGroupField.FieldId);
            var groups = elements.GroupBy(groupingField.CellText).OrderBy(g => g.Key, StringComparer.CurrentCulture);
            foreach (var group in groups)
            {
                if (sortGroupField.ShowHeader)
                {
                    rows.Add(fields.Select((f, i) => i == 0 ? group.Key : string.Empty).ToArray());
                }
                EmitRows(rows, fields, group.ToList(), sortGroupFields, level + 1);
                if (sortGroupField.ShowFooter)
                {
                    rows.Add(fields.Select((f, i) => i == 0 ? group.Key + ": " + group.Count() : f.TotalText(group.ToList())).ToArray());
                }
                if (sortGroupField.ShowBlankLine)
                {
                    rows.Add(fields.Select(f => string.Empty).ToArray());
                }
            }
        }
    }

    public class ScheduleDefinition
    {
        private readonly ViewSchedule _schedule;
        private readonly List<ScheduleField> _fields = new List<ScheduleField>();
        private List<ScheduleSortGroupField> _sortGroupFields = new List<ScheduleSortGroupField>();
        private bool _isItemized = true;
        private bool _showHeaders = true;
        private int _nextFieldId;

        internal ScheduleDefinition(ViewSchedule schedule)
        {
            _schedule = schedule;
        }

        public ElementId CategoryId { get; internal set; } = ElementId.InvalidElementId;

        public bool IsItemized
        {
            get
            {
                return _isItemized;
            }
            set
            {
                var old = _isItemized;
                Modify(() => _isItemized = value, () => _isItemized = old);
            }
        }

        public bool ShowHeaders
        {
            get
            {
                return _showHeaders;
            }
            set
            {
                var old = _showHeaders;
                Modify(() => _showHeaders = value, () => _showHeaders = old);
            }
        }

        public int GetFieldCount()
        {
            return _fields.Count;
        }

        public ScheduleField GetField(int index)
        {
            return _fields[index];
        }

        /// <summary>
        /// The parameters the elements of the schedule's category (and their types) have.
        /// </summary>
        public IList<SchedulableField> GetSchedulableFields()
        {
            var result = new List<SchedulableField>();
            foreach (var element in _schedule.Document.ElementsInternal.Where(_schedule.Shows))
            {
                var type = _schedule.Document.GetElement(element.GetTypeId());
                foreach (var parameter in element.ParameterList.Concat(type?.ParameterList ?? Enumerable.Empty<Parameter>()))
                {
                    if (result.All(f => f.ParameterId != parameter.Id))
                    {
                        result.Add(new SchedulableField(parameter.Id, parameter.Definition.Name, parameter.Definition.GetDataType(), parameter.StorageType));
                    }
                }
            }
            return result;
        }

        public ScheduleField AddField(SchedulableField schedulableField)
        {
            var field = new ScheduleField(_schedule, new ScheduleFieldId(_nextFieldId), schedulableField);
            Modify(() =>
            {
                _nextFieldId++;
                _fields.Add(field);
            }, () => _fields.Remove(field));
            return field;
        }

        /// <summary>
        /// Copies of the sort/group fields; a change to one takes effect through SetSortGroupFields.
        /// </summary>
        public IList<ScheduleSortGroupField> GetSortGroupFields()
        {
            return _sortGroupFields.Select(f => f.Copy()).ToList();
        }

        public void SetSortGroupFields(IList<ScheduleSortGroupField> fields)
        {
            var old = _sortGroupFields;
            var copies = fields.Select(f => f.Copy()).ToList();
            Modify(() => _sortGroupFields = copies, () => _sortGroupFields = old);
        }

        internal List<ScheduleField> VisibleFields => _fields.Where(f => !f.IsHidden).ToList();

        internal ScheduleField FindField(ScheduleFieldId id)
        {
            return _fields.FirstOrDefault(f => f.FieldId.Equals(id));
        }

        internal void Modify(Action change, Action undo)
        {
            _schedule.Document.EnsureModifiable();
            change();
            _schedule.Document.NotifyModified(_schedule, null, undo);
        }
    }

    /// <summary>
    /// A parameter that a schedule can show as a field.
    /// </summary>
    public class SchedulableField
    {
        internal SchedulableField(ElementId parameterId, string name, ForgeTypeId spec, StorageType storageType)
        {
            ParameterId = parameterId;
            Name = name;
            Spec = spec;
            StorageType = storageType;
        }

        public ElementId ParameterId { get; }

        internal string Name { get; }

        internal ForgeTypeId Spec { get; }

        internal StorageType StorageType { get; }

        public string GetName(Document document)
        {
            // The document argument is ignored and the name stored when the field was made is
            // returned, unlike Revit, which looks the name up through the document.
            return Name;
        }
    }

    public class ScheduleFieldId : IEquatable<ScheduleFieldId>
    {
        internal ScheduleFieldId(int id)
        {
            IntegerValue = id;
        }

        internal int IntegerValue { get; }

        public bool Equals(ScheduleFieldId other)
        {
            return !(other is null) && other.IntegerValue == IntegerValue;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ScheduleFieldId);
        }

        public override int GetHashCode()
        {
            return IntegerValue;
        }
    }

    /// <summary>
    /// A field of a schedule; setting a property changes the schedule at once.
    /// </summary>
    public partial class ScheduleField
    {
        private readonly ViewSchedule _schedule;
        private readonly SchedulableField _source;
        private bool _isHidden;
        private FormatOptions _formatOptions = new FormatOptions();

        internal ScheduleField(ViewSchedule schedule, ScheduleFieldId fieldId, SchedulableField source)
        {
            _schedule = schedule;
            _source = source;
            FieldId = fieldId;
            ColumnHeading = source.Name;
        }

        public ScheduleFieldId FieldId { get; }

        internal ElementId ParameterId => _source.ParameterId;

        /// <summary>
        /// Revit lets a caller set ColumnHeading; here it is read-only and stays the name of the
        /// source parameter.
        /// </summary>
        public string ColumnHeading { get; }

        /// <summary>
        /// Revit's DisplayType has a public setter; in this stub it can only be set from inside the
        /// class, so callers cannot switch a field to totals.
        /// </summary>
        public ScheduleFieldDisplayType DisplayType { get; private set; } = ScheduleFieldDisplayType.Standard;

        public bool IsHidden
        {
            get
            {
                return _isHidden;
            }
            set
            {
                var old = _isHidden;
                _schedule.Definition.Modify(() => _isHidden = value, () => _isHidden = old);
            }
        }

        public string GetName()
        {
            return _source.Name;
        }

        /// <summary>
        /// Empty when the field does not show a number with units (text, Yes/No, plain numbers).
        /// </summary>
        public ForgeTypeId GetSpecTypeId()
        {
            return UnitTable.GetSpecDimension(_source.Spec) != null ? _source.Spec : new ForgeTypeId();
        }

        public FormatOptions GetFormatOptions()
        {
            return _formatOptions.Copy();
        }

        public void SetFormatOptions(FormatOptions formatOptions)
        {
            var old = _formatOptions;
            var copy = formatOptions.Copy();
            _schedule.Definition.Modify(() => _formatOptions = copy, () => _formatOptions = old);
        }

        /// <summary>
        /// Numbers can be totalled: measurable values and plain numbers, not Yes/No.
        /// </summary>
        public bool CanTotal()
        {
            if (_source.Spec == SpecTypeId.Boolean.YesNo)
            {
                return false;
            }
            return _source.StorageType == StorageType.Double || _source.StorageType == StorageType.Integer;
        }

        internal string CellText(Element element)
        {
            var parameter = FindParameter(element);
            if (parameter == null || !parameter.HasValue)
            {
                return string.Empty;
            }
            if (parameter.StorageType == StorageType.Double && !_formatOptions.UseDefault)
            {
                return _formatOptions.Format(parameter.AsDouble());
            }
            return parameter.AsValueString() ?? string.Empty;
        }

        internal string GroupText(List<Element> elements)
        {
            if (DisplayType == ScheduleFieldDisplayType.Totals && CanTotal())
            {
                return TotalText(elements);
            }
            var texts = elements.Select(CellText).Distinct().ToList();
            return texts.Count == 1 ? texts[0] : string.Empty;
        }

        internal string TotalText(List<Element> elements)
        {
            if (DisplayType != ScheduleFieldDisplayType.Totals || !CanTotal())
            {
                return string.Empty;
            }
            var parameters = elements.Select(FindParameter).Where(p => p != null && p.HasValue).ToList();
            if (_source.StorageType == StorageType.Integer)
            {
                return parameters.Sum(p => p.AsInteger()).ToString();
            }
            double sum = parameters.Sum(p => p.AsDouble());
            if (!_formatOptions.UseDefault)
            {
                return _formatOptions.Format(sum);
            }
            var units = _schedule.Document.GetUnits();
            return units.HasFormatOptions(GetSpecTypeId())
                       ? units.GetFormatOptions(GetSpecTypeId()).Format(sum)
                       : sum.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private Parameter FindParameter(Element element)
        {
            var parameter = element.ParameterList.FirstOrDefault(p => p.Id == ParameterId);
            if (parameter != null)
            {
                return parameter;
            }
            var type = element.Document.GetElement(element.GetTypeId());
            return type?.ParameterList.FirstOrDefault(p => p.Id == ParameterId);
        }
    }

    /// <summary>
    /// How a schedule sorts and groups by one field. A value object: changing it does not change
    /// the schedule until it is set back.
    /// </summary>
    public class ScheduleSortGroupField
    {
        public ScheduleSortGroupField(ScheduleFieldId fieldId)
        {
            FieldId = fieldId;
        }

        public ScheduleFieldId FieldId { get; }

        public bool ShowHeader { get; set; }

        public bool ShowFooter { get; set; }

        public bool ShowBlankLine { get; set; }

        internal ScheduleSortGroupField Copy()
        {
            return (ScheduleSortGroupField)MemberwiseClone();
        }
    }

    public class TableData
    {
        private readonly ViewSchedule _schedule;

        internal TableData(ViewSchedule schedule)
        {
            _schedule = schedule;
        }

        public TableSectionData GetSectionData(SectionType sectionType)
        {
            // The section type is ignored and every call gives the body section, unlike Revit,
            // which returns the section asked for.
            return new TableSectionData(_schedule);
        }
    }

    /// <summary>
    /// The body section of a schedule's table, read from the schedule as it is now.
    /// </summary>
    public class TableSectionData
    {
        private const int ColumnWidthInPixels = 100;
        private readonly ViewSchedule _schedule;

        internal TableSectionData(ViewSchedule schedule)
        {
            _schedule = schedule;
        }

        public int NumberOfRows => _schedule.BuildBody().Count;

        public int NumberOfColumns => _schedule.Definition.VisibleFields.Count;

        public int GetColumnWidthInPixels(int column)
        {
            // Every column reports the same fixed width, whatever its content, unlike Revit, which
            // returns each column's own width.
            return ColumnWidthInPixels;
        }
    }
}
