/*
 * Builds and narrows a set of element ids from a Revit document for a selection window, exposing
 * the result and its count for binding. A base set is computed per SelectionMode and cached;
 * SelectElements then narrows it in a fixed order through the drop-down filters, the estimate
 * number, the chosen schedules and the active view, and last merges in the selection that existed
 * when the window opened. The five SelectionFilter objects share _filtersDict: a category change
 * refills the family list, a family change refills the family-type list, and family-type, level
 * and classification changes re-run the selection. The category and level lookup dictionaries are
 * filled while the option lists are built, and the Set*Filter methods depend on them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Valbevel.CommonUI.Mvvm;
using Valbevel.RalraVia.Enumerations;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Utils;
using Valbevel.RalraVia.Windows;
using Valbevel.RalraVia.VMProxy;

namespace Valbevel.RalraVia.ViewModels
{
    public class FilterSelectionWindowViewModel : ObservableObject
    {
        /// <summary>
        /// Opens the schedule picker; SelectedSchedules changes only when the dialog returns true.
        /// </summary>
        public ICommand SelectSpecCommand { get; private set; }

        #region Фильтры

        /// <summary>
        /// Guid of the shared parameter that holds the classification set. It stays Guid.Empty when
        /// the document has none configured, which leaves the classification list empty and makes
        /// SetClassificationFilter return without filtering.
        /// </summary>
        private Guid _classificatorParameterGuid;
        /// <summary>
        /// These names are passed to the SelectionFilter constructors and become the keys of
        /// _filtersDict through SelectionFilter.Name. A dictionary supplied to the second
        /// constructor must use the same keys, or the indexers below throw KeyNotFoundException.
        /// </summary>
        private readonly string _categoryFilter = "Категория";
        private readonly string _familyFilter = "Семейство";
        private readonly string _familyTypeFilter = "Типоразмер";
        private readonly string _levelFilter = "Уровень";
        private readonly string _classificationFilter = "Набор норм";
        /// <summary>
        /// Inserted at the top of the classification list in place of the empty value;
        /// SetClassificationFilter maps it back to an empty string.
        /// </summary>
        private readonly string _noClassificationFilterItem = "<Набор не задан>";

        #endregion

        #region Коллекции

        private readonly UIDocument _revitUIDoc;
        private readonly Document _revitDoc;
        /// <summary>
        /// Keyed by filter name. It is null until CreateFilterCollection runs on the first read of
        /// FilterCollection, unless the second constructor supplies it.
        /// </summary>
        private Dictionary<string, SelectionFilter> _filtersDict;
        private ObservableCollection<SelectionFilter> _filtersCollection;
        private ICollection<ElementId> _elementIds;
        /// <summary>
        /// Base id set for each selection mode; a null entry means it has not been computed yet.
        /// GetCategoryFilter also writes the SelectAll entry.
        /// </summary>
        private Dictionary<SelectionMode, ICollection<ElementId>> _elementsCache;
        /// <summary>
        /// Active-view scope sets keyed by view id, so the isolate/collect/restore sequence in
        /// GetActiveViewScopeIds runs once per view for each instance.
        /// </summary>
        private readonly Dictionary<ElementId, HashSet<ElementId>> _activeViewScopeCache;

        #endregion

        #region Значения

        public bool AllowIsolate { get; private set; } = true;
        private bool _isolateSelection;
        private SelectionMode _selectionMode = SelectionMode.SelectWithout;
        private bool _activeViewOnly;
        private bool _addToExistSelection;
        /// <summary>
        /// Ids selected when the window opened. They are added by union at the end of
        /// SelectElements when AddToExistSelection is on; the second constructor leaves this empty.
        /// </summary>
        private ICollection<ElementId> _existSelectionElementIds;

        /// <summary>
        /// Maps a category's FullName() to its BuiltInCategory; filled by GetCategoryFilter. The
        /// filters index it with the selected name, so a name that is not in it throws
        /// KeyNotFoundException.
        /// </summary>
        private Dictionary<string, BuiltInCategory> _categoryDict;
        /// <summary>
        /// Maps level name to id. Levels are added in elevation order, so when two levels share a
        /// name the higher one's id is kept.
        /// </summary>
        private Dictionary<string, ElementId> _levelDict;

        private string _estimationFilter = string.Empty;

        private IList<ViewSchedule> _selectedSchedules;
        private bool _hasLinkedFiles;
        private bool _estimationNoFilterEnabled;

        #endregion

        /// <summary>
        /// Schedule categories for which GetElementsFromSchedule keeps view-specific elements
        /// instead of only view-independent ones.
        /// </summary>
        static HashSet<BuiltInCategory> _viewSpecificCategories = [
            BuiltInCategory.OST_Dimensions,
            BuiltInCategory.OST_DetailComponents,
            BuiltInCategory.OST_Lines,
            BuiltInCategory.OST_GenericAnnotation,
            BuiltInCategory.OST_TextNotes,
            (BuiltInCategory)(-2005000),
            (BuiltInCategory)(-2000460),
            (BuiltInCategory)(-2000450),
            (BuiltInCategory)(-2005011),
            (BuiltInCategory)(-2000480),
            (BuiltInCategory)(-2005020),
            BuiltInCategory.OST_Viewports,
            BuiltInCategory.OST_Grids,
            BuiltInCategory.OST_Levels,
            BuiltInCategory.OST_SectionBox,
            (BuiltInCategory)(-2000537),
            (BuiltInCategory)(-2006045),
            BuiltInCategory.OST_Views,
            BuiltInCategory.OST_Sheets,
            (BuiltInCategory)(-2000198),
            BuiltInCategory.OST_RevisionCloudTags,
            BuiltInCategory.OST_RevisionClouds,
            (BuiltInCategory)(-2000193),
            (BuiltInCategory)(-2000550),
            (BuiltInCategory)(-2000547),
            (BuiltInCategory)(-2000077),
            BuiltInCategory.OST_RasterImages,
            (BuiltInCategory)(-2000196)
        ];

        /// <summary>
        /// Constructor for use from the UI. It reads the current selection and seeds the cache,
        /// then calls SelectElements(true), which skips the drop-down stage because _filtersDict is
        /// still null at this point.
        /// </summary>
        public FilterSelectionWindowViewModel(UIDocument revitUIDoc)
        {
            _revitUIDoc = revitUIDoc;
            _revitDoc = revitUIDoc?.Document;
            _classificatorParameterGuid = GetClassificatorParameterGuid(_revitDoc);

            _elementsCache = new Dictionary<SelectionMode, ICollection<ElementId>>();
            // Seeding every mode with null lets SelectElements index the cache for any mode
            // without a missing-key exception and marks each entry as not yet computed.
            foreach (SelectionMode item in Enum.GetValues(typeof(SelectionMode)))
            {
                _elementsCache.Add(item, null);
            }

            _activeViewScopeCache = new Dictionary<ElementId, HashSet<ElementId>>();

            _existSelectionElementIds = SelectionModel.GetExistSelectionElementIds(_revitUIDoc);

            SelectSpecCommand = new RelayCommand(o => OnSelectSpecCommand());
            SelectElements(true);
        }

        /// <summary>
        /// Constructor that takes the document and the caller's cache dictionary. Because it is the
        /// same dictionary object, base sets computed here are also stored in the caller's cache.
        /// Isolation is turned off for this path.
        /// </summary>
        public FilterSelectionWindowViewModel(Document revitDoc,
                                              Dictionary<SelectionMode, ICollection<ElementId>> elementsCache,
                                              SelectionMode initialSelectionMode,
                                              Dictionary<string, SelectionFilter> filtersDict = null,
                                              bool initialActiveViewOnly = false)
        {
            AllowIsolate = false;
            _revitDoc = revitDoc;
            // ActiveView and the active-view filters read from this UIDocument.
            _revitUIDoc = new UIDocument(revitDoc);
            _classificatorParameterGuid = GetClassificatorParameterGuid(revitDoc);

            _elementsCache = elementsCache;
            _activeViewScopeCache = new Dictionary<ElementId, HashSet<ElementId>>();
            _selectionMode = initialSelectionMode;
            _activeViewOnly = initialActiveViewOnly;

            // With no prior selection, ExistSelection is false and the union in SelectElements
            // adds nothing.
            _existSelectionElementIds = new List<ElementId>();

            _filtersDict = filtersDict;
            if (_filtersDict != null)
            {
                // Runs before SelectElements because the full pass reads _categoryDict and
                // _levelDict, and InitializeFilterCollection fills both.
                InitializeFilterCollection(_filtersDict);
            }
            SelectSpecCommand = new RelayCommand(o => OnSelectSpecCommand());
            // Runs the drop-down stage only when filters were supplied.
            SelectElements(_filtersDict == null);
        }

        /// <summary>
        /// Built on first read. That read also creates _filtersDict, so a full SelectElements pass
        /// can run only after it.
        /// </summary>
        public ObservableCollection<SelectionFilter> FilterCollection => _filtersCollection ?? (_filtersCollection = CreateFilterCollection());

        /// <summary>
        /// Every filter step replaces this collection instead of changing it in place. The setter
        /// also raises notices for ElementsCount and IsValid, because both are derived from it.
        /// </summary>
        public ICollection<ElementId> ElementIds
        {
            get => _elementIds;
            private set
            {
                Set(ref _elementIds, value, nameof(ElementIds));
                OnPropertyChanged(nameof(ElementsCount));
                OnPropertyChanged(nameof(IsValid));
            }
        }

        public bool HasLinkedFiles
        {
            get => _hasLinkedFiles;
            set => Set(ref _hasLinkedFiles, value, nameof(HasLinkedFiles));
        }

        public Dictionary<string, SelectionFilter> FiltersDictionary => _filtersDict;

        public int ElementsCount => 
            ElementIds == null ? 0 : ElementIds.Count;

        /// <summary>
        /// True only when at least one element remains after all filters.
        /// </summary>
        public bool IsValid => ElementsCount > 0;

        public bool ExistSelection => _existSelectionElementIds.Count > 0;

        public bool NormsDeleteMode { get; set; }

        /// <summary>
        /// Setting the mode re-runs the whole selection; the mode's base set is taken from the
        /// cache once it has been computed.
        /// </summary>
        public SelectionMode SelectedSelectionMode
        {
            get => _selectionMode;
            set
            {
                Set(ref _selectionMode, value, nameof(SelectedSelectionMode));
                SelectElements();
            }
        }

        /// <summary>
        /// Turns the estimate-number filter on or off; EstimationFilter supplies the value to
        /// match.
        /// </summary>
        public bool EstimationNoFilterEnabled
        {
            get => _estimationNoFilterEnabled;
            set
            {
                Set(ref _estimationNoFilterEnabled, value, nameof(EstimationNoFilterEnabled));
                SelectElements();
            }
        }

        /// <summary>
        /// Compared to each element's EstimateNo without regard to case, and used only while
        /// EstimationNoFilterEnabled is true.
        /// </summary>
        public string EstimationFilter
        {
            get => _estimationFilter;
            set
            {
                Set(ref _estimationFilter, value, nameof(EstimationFilter));
                SelectElements();
            }
        }

        public bool IsolateSelection
        {
            get => _isolateSelection;
            set => Set(ref _isolateSelection, value, nameof(IsolateSelection));
        }

        /// <summary>
        /// Restricts the result to elements in the active view's scope, as found by
        /// GetActiveViewScopeIds.
        /// </summary>
        public bool ActiveViewOnly
        {
            get => _activeViewOnly;
            set
            {
                Set(ref _activeViewOnly, value, nameof(ActiveViewOnly));
                SelectElements();
            }
        }

        /// <summary>
        /// Re-runs the selection so the union with the earlier selection is applied or dropped.
        /// </summary>
        public bool AddToExistSelection
        {
            get => _addToExistSelection;
            set
            {
                Set(ref _addToExistSelection, value, nameof(AddToExistSelection));
                SelectElements();
            }
        }

        /// <summary>
        /// After re-selecting, the setter raises the dependent label and enabled-state properties,
        /// which all read SelectedSchedules.
        /// </summary>
        public IList<ViewSchedule> SelectedSchedules
        {
            get => _selectedSchedules;
            set
            {
                Set(ref _selectedSchedules, value, nameof(SelectedSchedules));
                SelectElements();
                OnPropertyChanged(nameof(SpecFilterInfo));
                OnPropertyChanged(nameof(SchedulesFilterEnabled));
                OnPropertyChanged(nameof(ActiveViewOnlyEnabled));
            }
        }
        /// <summary>
        /// Shows the number of chosen schedules in brackets, for example (3) for three schedules,
        /// and the plain label when none are chosen.
        /// </summary>
        public string SpecFilterInfo => SchedulesFilterEnabled 
            ? $"Спецификации ({SelectedSchedules.Count})..." 
            : "Спецификации...";

        public bool SchedulesFilterEnabled => 
            SelectedSchedules?.Any() == true;

        /// <summary>
        /// The active-view option is disabled while schedules are chosen or while the active view
        /// is a schedule.
        /// </summary>
        public bool ActiveViewOnlyEnabled => 
            !SchedulesFilterEnabled && !IsActiveViewSchedule;

        /// <summary>
        /// Treats the active view as a schedule either by its type or by its category id, and
        /// returns false when there is no active view or the view has no category.
        /// </summary>
        private bool IsActiveViewSchedule
        {
            get
            {
                if (_revitUIDoc?.ActiveView == null)
                {
                    return false;
                }

                var view = _revitUIDoc.ActiveView;

                if (view is ViewSchedule)
                {
                    return true;
                }

                var category = view.Category;
                if (category == null)
                {
                    return false;
                }

                // Compares the category id's numeric value with the enum's integer value.
                return category.Id.Value == (int)BuiltInCategory.OST_Schedules;
            }
        }
        #region Methods.RadioButtons
        /// <summary>
        /// The drop-down stage applies only the most specific of family type, family and category,
        /// because the narrower filters already restrict by category themselves. Level and
        /// classification are then applied on top of that result, followed by estimate number,
        /// schedules and active view, and finally the union with the earlier selection. For
        /// example, with a category and a family set and no family type, only SetFamilyFilter runs
        /// from the first group.
        /// </summary>
        private void SelectElements(bool first = false)
        {
            // The cached set is assigned directly; this is safe because later steps replace
            // ElementIds instead of changing the cached collection.
            if (_elementsCache[_selectionMode] != null)
            {
                ElementIds = _elementsCache[_selectionMode];
            }
            else
            {
                _elementsCache[_selectionMode] = ApplyQuickSelection(_selectionMode);
                ElementIds = ApplyQuickSelection(_selectionMode);
            }

            // The first pass skips the drop-down stage, because the filter dictionary may not
            // exist yet.
            if (first == false)
            {
                string categoryValue = _filtersDict[_categoryFilter].SelectedValue;
                string familyValue = _filtersDict[_familyFilter].SelectedValue;
                string familyTypeValue = _filtersDict[_familyTypeFilter].SelectedValue;
                string levelValue = _filtersDict[_levelFilter].SelectedValue;
                string classificationValue = _filtersDict[_classificationFilter].SelectedValue;
                // Each branch runs only when its value is set and is not
                // SelectionFilter.EmptyValue.
                if (!string.IsNullOrEmpty(familyTypeValue) && familyTypeValue != SelectionFilter.EmptyValue)
                {
                    SetFamilyTypeFilter();
                }
                else if (!string.IsNullOrEmpty(familyValue) && familyValue != SelectionFilter.EmptyValue)
                {
                    SetFamilyFilter();
                }
                else if (!string.IsNullOrEmpty(categoryValue) && categoryValue != SelectionFilter.EmptyValue)
                {
                    SetCategoryFilter();
                }

                // Level and classification are separate from the category chain, and each one
                // narrows the current result.
                if (!string.IsNullOrEmpty(levelValue) && levelValue != SelectionFilter.EmptyValue)
                {
                    SetLevelFilter();
                }

                if (!string.IsNullOrEmpty(classificationValue) && classificationValue != SelectionFilter.EmptyValue)
                {
                    SetClassificationFilter();
                }
            }

            if (EstimationNoFilterEnabled)
            {
                SetEstimationNoFilter();
            }

            if (SchedulesFilterEnabled)
            {
                SetSchedulesFilter();
            }

            if (_activeViewOnly)
            {
                SetActiveViewOnlyFilter();
            }

            // This runs last, so elements selected earlier stay in the result even if a filter
            // above removed them; Union drops duplicates.
            if (_addToExistSelection)
            {
                ElementIds = ElementIds.Union(_existSelectionElementIds).ToList();
            }
        }

        /// <summary>
        /// Maps each mode to the SelectionModel query that builds its base set; a value outside the
        /// listed cases throws ArgumentOutOfRangeException.
        /// </summary>
        private ICollection<ElementId> ApplyQuickSelection(SelectionMode selectionMode)
        {
            switch (selectionMode)
            {
                case SelectionMode.SelectAll:
                    return SelectAll();
                case SelectionMode.SelectWith:
                    return SelectWithNorms();
                case SelectionMode.SelectWithout:
                    return SelectWithoutNorms();
                case SelectionMode.SelectAdded:
                    return SelectAddedElements();
                case SelectionMode.SelectChanged:
                    return SelectChangedElements();
                case SelectionMode.SelectChangedAndAdded:
                    return SelectChangedAndAddedElements();
                default:
                    throw new ArgumentOutOfRangeException(nameof(SelectionMode));
            }
        }

        private ICollection<ElementId> SelectAll()
        {
            return SelectionModel.SelectAllPhysicalElementIds(_revitDoc, false);
        }

        private ICollection<ElementId> SelectWithNorms()
        {
            return SelectionModel.GetElementsNorms(_revitDoc, true);
        }

        private ICollection<ElementId> SelectWithoutNorms()
        {
            return SelectionModel.GetElementsNorms(_revitDoc, false);
        }

        private ICollection<ElementId> SelectAddedElements()
        {
            return SelectionModel.GetAddedElementIds(_revitDoc);
        }

        private ICollection<ElementId> SelectChangedElements()
        {
            return SelectionModel.GetNeededToResetNormsElementIds(_revitDoc);
        }

        /// <summary>
        /// Changed ids come first, then added ids; Concat keeps an id that appears in both lists
        /// twice.
        /// </summary>
        private ICollection<ElementId> SelectChangedAndAddedElements()
        {
            
            return SelectionModel.GetNeededToResetNormsElementIds(_revitDoc)
                                        .Concat(SelectionModel.GetAddedElementIds(_revitDoc))
                                        .ToList();
        }
        #endregion

        #region Methods.Filters
        /// <summary>
        /// GetCategoryFilter must run first, because it stores the SelectAll set that the other
        /// builders read from the cache. Family and family type start with empty lists because no
        /// category or family is chosen yet. The order of the list is the order shown in the
        /// window.
        /// </summary>
        private ObservableCollection<SelectionFilter> CreateFilterCollection()
        {
            var filtersList = new ObservableCollection<SelectionFilter>();

            var categoryFilter = GetCategoryFilter();
            categoryFilter.PropertyChanged += OnCategoryChanged;
            filtersList.Add(categoryFilter);

            var familyFilter = GetFamilyFilter();
            familyFilter.PropertyChanged += OnFamilyChanged;
            filtersList.Add(familyFilter);

            var familyTypeFilter = GetFamilyTypeFilter();
            familyTypeFilter.PropertyChanged += OnFamilyTypeChanged;
            filtersList.Add(familyTypeFilter);

            var levelFilter = GetLevelFilter();
            levelFilter.PropertyChanged += OnLevelChanged;
            filtersList.Add(levelFilter);

            var classificationFilter = GetClassificationFilter();
            classificationFilter.PropertyChanged += OnClassificatorChanged;
            filtersList.Add(classificationFilter);

            // Keys the filters by their names, which are the _*Filter strings above.
            _filtersDict = filtersList.ToDictionary(fltr => fltr.Name, fltr => fltr);

            return filtersList;
        }

        /// <summary>
        /// Reuses the supplied filter objects and attaches the handlers to them. The Get*Filter
        /// calls are made only for their side effects: the SelectAll cache, _categoryDict,
        /// HasLinkedFiles and _levelDict. Their return values are discarded.
        /// </summary>
        private void InitializeFilterCollection(Dictionary<string, SelectionFilter> filtersDict)
        {
            if (filtersDict == null)
            {
                return;
            }

            GetCategoryFilter();
            GetLevelFilter();
            GetClassificationFilter();

            _filtersCollection = new ObservableCollection<SelectionFilter>();

            var categoryFilter = filtersDict[_categoryFilter];
            categoryFilter.PropertyChanged += OnCategoryChanged;
            _filtersCollection.Add(categoryFilter);

            var familyFilter = filtersDict[_familyFilter];
            familyFilter.PropertyChanged += OnFamilyChanged;
            _filtersCollection.Add(familyFilter);

            var familyTypeFilter = filtersDict[_familyTypeFilter];
            familyTypeFilter.PropertyChanged += OnFamilyTypeChanged;
            _filtersCollection.Add(familyTypeFilter);

            // _filtersDict is the same dictionary as the parameter here, because the constructor
            // assigns it before this call.
            var levelFilter = _filtersDict[_levelFilter];
            levelFilter.PropertyChanged += OnLevelChanged;
            _filtersCollection.Add(levelFilter);

            var classificationFilter = _filtersDict[_classificationFilter];
            classificationFilter.PropertyChanged += OnClassificatorChanged;
            _filtersCollection.Add(classificationFilter);
        }

        /// <summary>
        /// Computes SelectAll, stores it in the cache and collects category names. Elements with no
        /// category, or with a category that XmlDocumentCreator.IsLoadIgnoredCategory rejects, are
        /// skipped. For example, three walls and one door give four names, which Distinct and Sort
        /// reduce to the door category followed by the wall category. HasLinkedFiles is set when
        /// any element is a link instance.
        /// </summary>
        private SelectionFilter GetCategoryFilter()
        {
            var allElementIds = SelectAll();
            _elementsCache[SelectionMode.SelectAll] = allElementIds;

            var categoryNames = new List<string>();

            string name = string.Empty;
            Category cat = null;
            _categoryDict = new Dictionary<string, BuiltInCategory>();

            foreach (var id in allElementIds)
            {
                cat = _revitDoc.GetElement(id).Category;
                if (cat == null || XmlDocumentCreator.IsLoadIgnoredCategory(cat, false))
                {
                    continue;
                }

                name = cat.FullName();
                categoryNames.Add(name);

                var builtincat = cat.GetBuiltInCategory();
                // If two categories share a FullName, the last one seen is kept.
                _categoryDict[name] = builtincat;

                if (builtincat == BuiltInCategory.OST_RvtLinks)
                {
                    HasLinkedFiles = true;
                }
            }

            categoryNames = categoryNames.Distinct().ToList();
            categoryNames.Sort();

            return new SelectionFilter(_categoryFilter, categoryNames);
        }

        /// <summary>
        /// Returns an empty filter when there are no elements or no category is chosen. Otherwise
        /// it lists the distinct, sorted family names of the SelectAll elements in that category.
        /// </summary>
        private SelectionFilter GetFamilyFilter(string categoryName = null)
        {
            var allElementIds = _elementsCache[SelectionMode.SelectAll];
            if (allElementIds.Count() == 0 || string.IsNullOrEmpty(categoryName) || categoryName == SelectionFilter.EmptyValue)
            {
                return new SelectionFilter(_familyFilter);
            }

            var familyNames = new FilteredElementCollector(_revitDoc, allElementIds)
                                            .OfCategory(_categoryDict[categoryName])
                                            .Select(e => e.get_Parameter(BuiltInParameter.ELEM_FAMILY_PARAM).AsValueString())
                                            .Distinct()
                                            .OrderBy(e => e)
                                            .ToList();
            return new SelectionFilter(_familyFilter, familyNames);
        }

        /// <summary>
        /// Needs both a family name and a chosen category, and lists the distinct type names of
        /// elements in that category whose family matches.
        /// </summary>
        private SelectionFilter GetFamilyTypeFilter(string familyName = null)
        {
            var allElementIds = _elementsCache[SelectionMode.SelectAll];
            if (allElementIds.Count() == 0 || string.IsNullOrEmpty(familyName))
            {
                return new SelectionFilter(_familyTypeFilter);
            }

            var categoryName = _filtersDict[_categoryFilter].SelectedValue;
            if (string.IsNullOrEmpty(categoryName) || categoryName == SelectionFilter.EmptyValue)
            {
                return new SelectionFilter(_familyTypeFilter);
            }

            var familyTypeNames = new FilteredElementCollector(_revitDoc, allElementIds)
                                            .OfCategory(_categoryDict[categoryName])
                                            .Where(e => e.get_Parameter(BuiltInParameter.ELEM_FAMILY_PARAM).AsValueString() == familyName)
                                            .Select(e => e.get_Parameter(BuiltInParameter.ELEM_TYPE_PARAM).AsValueString())
                                            .Distinct()
                                            .OrderBy(e => e)
                                            .ToList();
            return new SelectionFilter(_familyTypeFilter, familyTypeNames);
        }

        /// <summary>
        /// Lists every Level in the document ordered by elevation, not only the levels used by
        /// elements. _levelDict is rebuilt only when there are elements.
        /// </summary>
        private SelectionFilter GetLevelFilter()
        {
            var allElementIds = _elementsCache[SelectionMode.SelectAll];
            if (allElementIds.Count() == 0)
            {
                return new SelectionFilter(_levelFilter);
            }

            var levels = new FilteredElementCollector(_revitDoc)
                                       .OfClass(typeof(Level))
                                       .Cast<Level>()
                                       .OrderBy(e => e.Elevation);
            var levelNames = new List<string>();
            _levelDict = new Dictionary<string, ElementId>();
            foreach (var level in levels)
            {
                levelNames.Add(level.Name);
                _levelDict[level.Name] = level.Id;
            }
            return new SelectionFilter(_levelFilter, levelNames);
        }

        /// <summary>
        /// Reads the classification parameter of the elements SelectionModel returns; a missing
        /// parameter or null value counts as an empty string. For example, the values A, empty and
        /// B become the placeholder followed by A and B, because the empty entry is removed and the
        /// placeholder is inserted at index 0.
        /// </summary>
        private SelectionFilter GetClassificationFilter()
        {
            var allElements = _elementsCache[SelectionMode.SelectAll];
            if (allElements.Count() == 0 ||
                _classificatorParameterGuid == Guid.Empty)
            {
                return new SelectionFilter(_classificationFilter);
            }

            var classificationNames = SelectionModel.GetElementsWithSharedParameter(_revitDoc, _classificatorParameterGuid, null)
                                                    .Select(e => e.get_Parameter(_classificatorParameterGuid)?.AsString() ?? string.Empty)
                                                    .Distinct()
                                                    .OrderBy(s => s)
                                                    .ToList();
            classificationNames.Remove(string.Empty);
            classificationNames.Insert(0, _noClassificationFilterItem);

            return new SelectionFilter(_classificationFilter, classificationNames);
        }

        /// <summary>
        /// Reads the parameter Guid from GetClassificatorParams. An empty string gives Guid.Empty,
        /// and a non-empty string that is not a Guid makes the Guid constructor throw
        /// FormatException.
        /// </summary>
        private static Guid GetClassificatorParameterGuid(Document doc)
        {
            var infoClassificator = doc.GetClassificatorParams();
            Guid paramGuid = Guid.Empty;
            if (!string.IsNullOrEmpty(infoClassificator.ParameterGuid))
            {
                paramGuid = new Guid(infoClassificator.ParameterGuid);
            }

            return paramGuid;
        }
        #endregion

        #region Methods.SetFilters
        /// <summary>
        /// The collector is limited to the current ElementIds, so this narrows the result and does
        /// not reselect from the whole document. The empty-set guard keeps the result unchanged
        /// instead of building a collector over no ids.
        /// </summary>
        private void SetCategoryFilter()
        {
            var selectedValue = _filtersDict[_categoryFilter].SelectedValue;
            if (ElementIds.Count() == 0 ||
                string.IsNullOrEmpty(selectedValue) || 
                selectedValue == SelectionFilter.EmptyValue)
            {
                return;
            }

            ElementIds = new FilteredElementCollector(_revitDoc, ElementIds)
                                .OfCategory(_categoryDict[selectedValue])
                                .Select(e => e.Id)
                                .ToList();
        }

        /// <summary>
        /// The category is also required, because the family is matched only among elements of the
        /// category found through _categoryDict.
        /// </summary>
        private void SetFamilyFilter()
        {
            var selectedValue = _filtersDict[_familyFilter].SelectedValue;
            if (ElementIds.Count() == 0 ||
                string.IsNullOrEmpty(selectedValue)  || 
                selectedValue == SelectionFilter.EmptyValue)
            {
                return;
            }

            var categoryName = _filtersDict[_categoryFilter].SelectedValue;
            if (string.IsNullOrEmpty(categoryName) || categoryName == SelectionFilter.EmptyValue)
            {
                return;
            }

            ElementIds = new FilteredElementCollector(_revitDoc, ElementIds)
                                .OfCategory(_categoryDict[categoryName])
                                .Where(e => e.get_Parameter(BuiltInParameter.ELEM_FAMILY_PARAM).AsValueString() == selectedValue)
                                .Select(e => e.Id)
                                .ToList();
        }

        /// <summary>
        /// Category, family and type must all be set; an element is kept only when both its family
        /// name and its type name match.
        /// </summary>
        private void SetFamilyTypeFilter()
        {
            var selectedValue = _filtersDict[_familyTypeFilter].SelectedValue;
            if (ElementIds.Count() == 0 ||
                string.IsNullOrEmpty(selectedValue)  || 
                selectedValue == SelectionFilter.EmptyValue)
            {
                return;
            }

            var categoryName = _filtersDict[_categoryFilter].SelectedValue;
            if (string.IsNullOrEmpty(categoryName) || categoryName == SelectionFilter.EmptyValue)
            {
                return;
            }

            var familyName = _filtersDict[_familyFilter].SelectedValue;
            if (string.IsNullOrEmpty(familyName) || familyName == SelectionFilter.EmptyValue)
            {
                return;
            }

            ElementIds = new FilteredElementCollector(_revitDoc, ElementIds)
                                .OfCategory(_categoryDict[categoryName])
                                .Where(e => 
                                    e.get_Parameter(BuiltInParameter.ELEM_FAMILY_PARAM).AsValueString() == familyName &&
                                    e.get_Parameter(BuiltInParameter.ELEM_TYPE_PARAM).AsValueString() == selectedValue)
                                .Select(e => e.Id)
                                .ToList();
        }

        /// <summary>
        /// Keeps the union of two sets: elements whose level association is the chosen level, and
        /// elements with no level association (InvalidElementId) for which IsFindLevelInParam finds
        /// the level name. An element of the second kind whose parameter names the level is kept
        /// even though it has no level association.
        /// </summary>
        private void SetLevelFilter()
        {
            var selectedValue = _filtersDict[_levelFilter].SelectedValue;
            if (ElementIds.Count() == 0 ||
                string.IsNullOrEmpty(selectedValue) ||
                selectedValue == SelectionFilter.EmptyValue)
            {
                return;
            }

            var elemIdsLevelType = new FilteredElementCollector(_revitDoc, ElementIds)
                                            .WherePasses(new ElementLevelFilter(_levelDict[selectedValue]))
                                            .Select(e => e.Id)
                                            .ToList();
            var elemIdsLevelParam = new FilteredElementCollector(_revitDoc, ElementIds)
                                            .WherePasses(new ElementLevelFilter(ElementId.InvalidElementId))
                                            .Where(e => e.IsFindLevelInParam(selectedValue))
                                            .Select(e => e.Id)
                                            .ToList();
            ElementIds = elemIdsLevelType.Union(elemIdsLevelParam).ToList();
        }

        /// <summary>
        /// The placeholder is turned into an empty string before the SelectionModel lookup, so it
        /// matches on an empty parameter value among the current ids.
        /// </summary>
        private void SetClassificationFilter()
        {
            var selectedValue = _filtersDict[_classificationFilter].SelectedValue;
            if (ElementIds.Count() == 0 ||
                string.IsNullOrEmpty(selectedValue) ||
                _classificatorParameterGuid == Guid.Empty ||
                selectedValue == SelectionFilter.EmptyValue)
            {
                return;
            }

            if (selectedValue == _noClassificationFilterItem)
            {
                selectedValue = string.Empty;
            }

            var elems = SelectionModel.GetElementsWithSharedParameterValue(_revitDoc, _classificatorParameterGuid, selectedValue, ElementIds);
            ElementIds = elems.Select(e => e.Id).ToList();
        }

        /// <summary>
        /// Keeps elements that carry the norms extensible-storage schema and whose EstimateNo
        /// equals EstimationFilter, ignoring case; a filter of a-12 matches A-12. An element with
        /// the schema but no norms element is compared as an empty string, so an empty filter
        /// matches it.
        /// </summary>
        private void SetEstimationNoFilter()
        {
            if (!EstimationNoFilterEnabled || ElementIds.Count() == 0)
            {
                return;
            }

            ExtensibleStorageFilter extensibleStorageFilter =
                new ExtensibleStorageFilter(NormsSchemaRepository.GetSchemaGuid(-1));
            var elems = new FilteredElementCollector(_revitDoc, ElementIds)
                                .WherePasses(extensibleStorageFilter)
                                .Where(e => string.Equals(e.GetNormsElement()?.EstimateNo ?? string.Empty,
                                                          EstimationFilter,
                                                          StringComparison.CurrentCultureIgnoreCase));
            ElementIds = elems.Select(e => e.Id).ToList();
        }

        /// <summary>
        /// Gathers the elements of every chosen schedule and intersects them with the current
        /// result, so an element is kept if any chosen schedule lists it. Intersect also removes
        /// duplicates.
        /// </summary>
        private void SetSchedulesFilter()
        {
            if (!SchedulesFilterEnabled)
            {
                return;
            }

            var elemIds = new List<ElementId>();
            foreach (var schedule in SelectedSchedules)
            {
                var elementIds = GetElementsFromSchedule(schedule);

                elemIds.AddRange(elementIds);
            }

            ElementIds = ElementIds.Intersect(elemIds).ToList();
        }

        /// <summary>
        /// Returns the cached set for the active view when there is one. Otherwise it records the
        /// view's current isolation, lifts it, collects the view-independent, non-type elements,
        /// restores the isolation and caches the result.
        /// </summary>
        private HashSet<ElementId> GetActiveViewScopeIds()
        {
            var activeViewId = _revitUIDoc.ActiveView.Id;
            if (_activeViewScopeCache.TryGetValue(activeViewId, out var cachedIds))
            {
                return cachedIds;
            }

            var originalActiveView = _revitDoc.ActiveView;
            // Isolation is restored later only when both checks hold.
            var wasIsolated = SelectionModel.IsRequiredView(originalActiveView) && originalActiveView.IsTemporaryHideIsolateActive();
            // Collected while any isolation is still on; these are the ids that are isolated again
            // below.
            var originalViewScopeCollector = new FilteredElementCollector(_revitDoc, originalActiveView.Id);
            var originalAllScopeIds = originalViewScopeCollector
                                        .WhereElementIsNotElementType()
                                        .ToElementIds();
            // Temporary isolation is lifted before collecting, so the view collector returns every
            // element the view can show, not only the isolated ones.
            SelectionModel.CancelIsolateElements(_revitDoc, ActiveViewOnly);

            var viewIndependentIdsInActiveView = new FilteredElementCollector(_revitDoc, activeViewId)
                                                .WhereElementIsNotElementType()
                                                .WhereElementIsViewIndependent()
                                                .ToElementIds();

            // Restores the isolation captured above, if there was one. This must come after the
            // collector above, or the collected scope would again be limited to the isolated
            // elements.
            if (wasIsolated)
                SelectionModel.SetIsolateElements(_revitDoc, originalAllScopeIds, ActiveViewOnly);

            // A HashSet keeps the Contains lookups in SetActiveViewOnlyFilter constant-time for
            // each id.
            var idsLookup = new HashSet<ElementId>(viewIndependentIdsInActiveView);
            _activeViewScopeCache[activeViewId] = idsLookup;

            return idsLookup;
        }

        /// <summary>
        /// Leaves the result unchanged when there is no UIDocument or active view. Otherwise it
        /// keeps, in their current order, the ids found in the view's scope.
        /// </summary>
        private void SetActiveViewOnlyFilter()
        {
            if (!_activeViewOnly || _revitUIDoc == null)
            {
                return;
            }

            if (_revitUIDoc.ActiveView == null)
            {
                return;
            }
            HashSet<ElementId> activeViewIdsSet = GetActiveViewScopeIds();

            ElementIds = ElementIds
                .Where(activeViewIdsSet.Contains)
                .ToList();
        }

        /// <summary>
        /// Collects the non-type elements listed by the schedule view. For categories in
        /// _viewSpecificCategories view-specific elements are kept; for other categories only
        /// view-independent elements are kept.
        /// </summary>
        private ICollection<ElementId> GetElementsFromSchedule(ViewSchedule schedule)
        {
            var scheduleId = schedule.Id;
            if (IsViewSpecificSchedule(schedule))
            {
                return new FilteredElementCollector(_revitDoc, scheduleId)
                                .WhereElementIsNotElementType()
                                .ToElementIds();
            }

            return new FilteredElementCollector(_revitDoc, scheduleId)
                            .WhereElementIsNotElementType()
                            .WhereElementIsViewIndependent()
                            .ToElementIds();
        }

        /// <summary>
        /// A schedule whose definition has no single category (InvalidElementId), or whose category
        /// cannot be resolved, is not treated as view-specific.
        /// </summary>
        private bool IsViewSpecificSchedule(ViewSchedule schedule)
        {
            ScheduleDefinition scheduleDefinition = schedule.Definition;
            if (scheduleDefinition.CategoryId == ElementId.InvalidElementId)
            {
                return false;
            }
            var category = Category.GetCategory(_revitDoc, scheduleDefinition.CategoryId);
            if (category == null)
            {
                return false;
            }

            // Casts the category id's numeric value to the enum for the set lookup.
            var builtInCat = (BuiltInCategory)category.Id.Value;
            return _viewSpecificCategories.Contains(builtInCat);
        }
        #endregion

        #region EventMethods
        /// <summary>
        /// Runs on any property change of the category filter and replaces the family list with one
        /// built for the new category. It does not re-run the selection.
        /// </summary>
        private void OnCategoryChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            var newFamilyFilter = GetFamilyFilter(_filtersDict[_categoryFilter].SelectedValue);
            _filtersDict[_familyFilter].Values = newFamilyFilter.Values;
        }

        /// <summary>
        /// Runs on any property change of the family filter and rebuilds the family-type list for
        /// the chosen family under the current category.
        /// </summary>
        private void OnFamilyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            var newFamilyTypeFilter = GetFamilyTypeFilter(_filtersDict[_familyFilter].SelectedValue);
            _filtersDict[_familyTypeFilter].Values = newFamilyTypeFilter.Values;
        }

        /// <summary>
        /// Family type, level and classification changes re-run the full selection.
        /// </summary>
        private void OnFamilyTypeChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            SelectElements();
        }

        private void OnLevelChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            SelectElements();
        }

        private void OnClassificatorChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            SelectElements();
        }

        /// <summary>
        /// The picker starts with the current schedules; assigning SelectedSchedules on confirm
        /// re-runs the selection and refreshes the label.
        /// </summary>
        private void OnSelectSpecCommand()
        {
            var viewModel = new SelectSchedulesViewModel(_revitDoc, _selectedSchedules);
            var window = new SelectSchedulesWindow(viewModel);

            if (window.ShowDialog() == true)
            {
                SelectedSchedules = viewModel.GetCheckedSchedules();
            }
        }
        #endregion
    }
}
