/*
 * Drives the element selection window. In quick selection, one of six SelectionMode values is
 * mapped to a SelectionModel query, and each mode's result is cached so that switching back to it
 * reuses that result. In filter selection, FilterSelectionWindow opens with the same cache, and
 * the accepted ids are kept in a separate field. ElementIds returns the collection for the current
 * type, and its setter also raises ElementsCount and IsValid. Accepting filters in another mode
 * moves SelectedSelectionMode to that mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Valbevel.CommonUI.Mvvm;
using Valbevel.RalraVia.Enumerations;
using Valbevel.RalraVia.VMProxy;
using Valbevel.RalraVia.Windows;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.ViewModels
{
    public class SelectionWindowViewModel : ObservableObject
    {
        private Document _revitDoc;

        public ICommand SelectByFiltersCommand { get; private set; }
        public ICommand DeleteFiltersSelectionCommand { get; private set; }

        private SelectionType _selectionType;

        /// <summary>
        /// The mode a quick selection starts in until the user or a filter result changes it.
        /// </summary>
        private SelectionMode _selectionMode = SelectionMode.SelectWithout;

        private ICollection<ElementId> _elementIds;
        private ICollection<ElementId> _filteredElementIds;

        /// <summary>
        /// Null means no filters are applied; this decides the dialog's starting mode and whether
        /// the delete-filters command is enabled.
        /// </summary>
        private Dictionary<string, SelectionFilter> _filtersDict;

        private SelectionMode _filtersSelectionMode;

        private bool _activeViewOnly;

        //удаляемые элементы по последним применимым фильтрам
        private Dictionary<SelectionMode, ICollection<ElementId>> _elementsCache;

        public SelectionWindowViewModel(Document revitDoc)
        {
            _revitDoc = revitDoc;

            SelectByFiltersCommand = new RelayCommand(o => OnSelectByFiltersCommand());

            DeleteFiltersSelectionCommand = new RelayCommand(o => OnDeleteFiltersSelectionCommand(),
                o => CanDeleteFiltersSelection());


            // Every enum value gets a null entry, so the cache lookups in SelectElements find a
            // key for any defined mode, and null marks a mode that has not been loaded.
            _elementsCache = new Dictionary<SelectionMode, ICollection<ElementId>>();
            foreach (var mode in (SelectionMode[])Enum.GetValues(typeof(SelectionMode)))
                _elementsCache.Add(mode, null);

            //при создании VM инициализация элементов
            SelectElements();
        }

        public Document RevitDocument
        {
            get { return _revitDoc; }
        }

        public ICollection<ElementId> ElementIds
        {
            get
            {
                return IsFilterSelectionType ? _filteredElementIds : _elementIds;
            }
            private set
            {
                // Which field is written depends on the current type, so the type must be set
                // before assigning.
                if (IsFilterSelectionType)
                    Set(ref _filteredElementIds, value);
                else 
                    Set(ref _elementIds, value);

                OnPropertyChanged("ElementsCount");
                OnPropertyChanged("IsValid");
            }
        }

        public int ElementsCount
        {
            get { return ElementIds == null ? 0 : ElementIds.Count; }
        }

        public SelectionType SelectedSelectionType
        {
            get { return _selectionType; }
            set
            {
                Set(ref _selectionType, value);
                OnPropertyChanged("IsFilterSelectionType");

                // In quick selection SelectElements assigns ElementIds, whose setter raises the
                // counts; the filter branch has no such assignment, so it raises them here.
                if (value == SelectionType.QuickSelection)
                    SelectElements();
                else
                {
                    OnPropertyChanged("ElementIds");
                    OnPropertyChanged("ElementsCount");
                    OnPropertyChanged("IsValid");
                }
            }
        }

        public SelectionMode SelectedSelectionMode
        {
            get { return _selectionMode; }
            set
            {
                Set(ref _selectionMode, value);
                OnPropertyChanged("SelectedSelectionMode");
                // SelectElements only acts in quick selection, so in filter selection this changes
                // only the mode that is shown.
                SelectElements();
            }
        }

        public string AppliedFiltersString
        {
            get
            {
                var filtersString = "Фильтры не установлены";
                if (_filtersDict == null)
                    return filtersString;

                var sb = new StringBuilder();                
                sb.AppendLine("Режим: " + _filtersSelectionMode.GetDescription());
                foreach (var filter in _filtersDict)
                {
                    if(filter.Value.SelectedValue != SelectionFilter.EmptyValue)
                        sb.AppendLine(filter.Key + ": " + filter.Value.SelectedValue);
                }

                if (sb.Length > 0)
                    filtersString = "Применённые фильтры:\n" + sb.ToString();

                return filtersString;
            }
        }

        public bool IsFilterSelectionType { get { return SelectedSelectionType == SelectionType.FilterSelection; } }

        public bool IsValid { get { return ElementsCount > 0; } }

        public bool ActiveViewOnly
        {
            get { return _activeViewOnly; }
            set
            {
                Set(ref _activeViewOnly, value);
            }
        }

        #region Commands

        private void OnSelectByFiltersCommand()
        {
            // On first use the dialog starts in the current quick mode; once filters exist it
            // reopens in the mode those filters were accepted with.
            var selectionMode = _filtersDict == null ? _selectionMode : _filtersSelectionMode;
            var filterVM = new FilterSelectionWindowViewModel(_revitDoc, _elementsCache, selectionMode, _filtersDict,
                _activeViewOnly);

            var selectWindow = new FilterSelectionWindow(filterVM);
            var res = selectWindow.ShowDialog();

            // Only an explicit true from the nullable ShowDialog result applies the result; a
            // cancelled dialog changes nothing.
            if (res == true)
            {
                ElementIds = filterVM.ElementIds;
                _filtersDict = filterVM.FiltersDictionary;
                _filtersSelectionMode = filterVM.SelectedSelectionMode;
                // The backing field is set directly, so no ActiveViewOnly change is raised.
                _activeViewOnly = filterVM.ActiveViewOnly;
                
                // This keeps the quick mode in line with the accepted filters; going through the
                // property also reruns SelectElements.
                if (_filtersSelectionMode != _selectionMode)
                    SelectedSelectionMode = _filtersSelectionMode;
                
                OnPropertyChanged("AppliedFiltersString");
            }
        }

        private void OnDeleteFiltersSelectionCommand()
        {
            if (_filtersDict == null)
                return;

            const string caption = "Предупреждение";
            var text = "Удалить установленные фильтры?";

            if (MessageBox.Show(text, caption, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            
            // A new empty list replaces the reference rather than clearing the old one, so any
            // collection held in the cache stays intact.
            ElementIds = new List<ElementId>();
            _filtersDict = null;
            OnPropertyChanged("AppliedFiltersString");
            OnPropertyChanged("ElementsCount");
            OnPropertyChanged("IsValid");
        }

        private bool CanDeleteFiltersSelection()
        {
            return _filtersDict != null;
        }

        #endregion

        #region QuickSelection
        private void SelectElements()
        {
            if (SelectedSelectionType == SelectionType.QuickSelection)
            {
                // A cache hit skips the query, for example switching from SelectWith to SelectAll
                // and back reuses the first SelectWith result.
                if (_elementsCache[_selectionMode] != null)
                {
                    ElementIds = _elementsCache[_selectionMode];
                    return;
                }

                // The query result is stored in the cache and then assigned, so both refer to the
                // same collection.
                ElementIds = _elementsCache[_selectionMode] = ApplyQuickSelection(_selectionMode);
            }
        }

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
                    // Any value outside the six handled modes fails here instead of returning an
                    // empty selection.
                    throw new ArgumentOutOfRangeException("SelectionMode");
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

        private ICollection<ElementId> SelectChangedAndAddedElements()
        {
            // Changed and added elements come from two separate queries.
            var changed = SelectionModel.GetNeededToResetNormsElementIds(_revitDoc);
            var added = SelectionModel.GetAddedElementIds(_revitDoc);

            // An element that is both changed and added appears once.
            return changed.Concat(added).Distinct().ToList();
        }
        #endregion

    }
}
