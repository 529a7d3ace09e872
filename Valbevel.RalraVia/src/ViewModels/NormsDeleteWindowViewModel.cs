/*
 * Drives the window for picking norm elements to delete, with two modes: quick selection, which
 * takes the ids of all norms from SelectionModel, and filter selection, which opens
 * FilterSelectionWindow and keeps what the user accepts. Each mode has its own id collection, so
 * switching between them keeps both results. ElementIds returns the collection for the current
 * mode, and ElementsCount and IsValid are computed from it. Three flags record extra data to
 * delete, and the sections flag only counts outside filter selection.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Valbevel.CommonUI.Mvvm;
using Valbevel.RalraVia.Enumerations;
using Valbevel.RalraVia.VMProxy;
using Valbevel.RalraVia.Windows;
using Valbevel.RalraVia.Model;
using System.Text;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.ViewModels
{
    public class NormsDeleteWindowViewModel : ObservableObject
    {
        private Document _revitDoc;

        public ICommand SelectByFiltersCommand { get; private set; }
        public ICommand DeleteFiltersSelectionCommand { get; private set; }

        /// <summary>
        /// The window starts in filter selection, so the SelectElements call in the constructor
        /// loads nothing until the user switches to quick selection.
        /// </summary>
        private SelectionType _selectionType = SelectionType.FilterSelection;

        /// <summary>
        /// One backing collection per selection type; ElementIds reads or writes the one that
        /// belongs to the current type.
        /// </summary>
        private ICollection<ElementId> _elementIds;
        private ICollection<ElementId> _filteredElementIds;

        /// <summary>
        /// Null means no filters are applied; CanDeleteFiltersSelection, AppliedFiltersString and
        /// the next dialog opening all depend on this.
        /// </summary>
        private Dictionary<string, SelectionFilter> _filtersDict;

        /// <summary>
        /// Mode the dialog reported for the last accepted filters; it is used only in the text of
        /// AppliedFiltersString.
        /// </summary>
        private SelectionMode _filtersSelectionMode;

        //удаляемые элементы по последним применимым фильтрам
        private Dictionary<SelectionMode, ICollection<ElementId>> _elementsCache;

        private bool _needToDeleteEstimateNo;
        public bool _needToDeleteClassificatorParameter;
        private bool _needToDeleteSections;

        public NormsDeleteWindowViewModel(Document revitDoc)
        {
            _revitDoc = revitDoc;

            SelectByFiltersCommand = new RelayCommand(o => OnSelectByFiltersCommand());

            DeleteFiltersSelectionCommand = new RelayCommand(o => OnDeleteFiltersSelectionCommand(),
                o => CanDeleteFiltersSelection());

            // The dialog gets this cache together with SelectionMode.SelectWith, so it holds just
            // that one key.
            _elementsCache = new Dictionary<SelectionMode, ICollection<ElementId>>
                             {
                                 {SelectionMode.SelectWith, null}, //по ТЗ удалять только норму
                             };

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
            // Which field is written depends on the current type, so SelectedSelectionType must
            // already be set before assigning.
            private set
            {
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

        public bool NeedToDeleteEstimateNo
        {
            get
            {
                return _needToDeleteEstimateNo;
            }
            set
            {
                Set(ref _needToDeleteEstimateNo, value);
            }
        }

        public bool NeedToDeleteClassificatorParameter
        {
            get
            {
                return _needToDeleteClassificatorParameter;
            }
            set
            {
                Set(ref _needToDeleteClassificatorParameter, value);
            }
        }

        public bool NeedToDeleteSections
        {
            // The stored choice is kept in filter selection but reads false there. For example, if
            // the user ticks it in quick selection and switches to filters, it reads false, and
            // after switching back it reads true again.
            get { return _needToDeleteSections && IsDeleteSectionsEnabled; }
            set
            {
                if (_needToDeleteSections != value)
                {
                    _needToDeleteSections = value;
                    OnPropertyChanged("NeedToDeleteSections");
                }
            }
        }

        public bool IsDeleteSectionsEnabled
        {
            get { return !IsFilterSelectionType; }
        }

        public SelectionType SelectedSelectionType
        {
            get { return _selectionType; }
            set
            {
                // The derived flags are announced before any loading, and the ElementIds group
                // comes last so the view reads the list after SelectElements has filled it.
                Set(ref _selectionType, value);
                OnPropertyChanged("IsFilterSelectionType");
                OnPropertyChanged("SelectedSelectionType");
                OnPropertyChanged("IsDeleteSectionsEnabled");
                OnPropertyChanged("NeedToDeleteSections");


                // All norms are queried only on the first switch to quick selection; after that
                // SelectElements keeps the existing _elementIds.
                if (value == SelectionType.QuickSelection)
                    SelectElements();

                OnPropertyChanged("ElementIds");
                OnPropertyChanged("ElementsCount");
                OnPropertyChanged("IsValid");
            }
        }

        public string AppliedFiltersString
        {
            get
            {
                // With no filters this fixed text is returned. Otherwise there is a header, a mode
                // line and one line per filter whose value is not EmptyValue. For example, with
                // two filters of which one is empty, the result is the header, the mode line and
                // one filter line.
                var filtersString = "Фильтры не установлены";
                if (_filtersDict == null)
                    return filtersString;

                var sb = new StringBuilder();
                sb.AppendLine("Режим: " + _filtersSelectionMode.GetDescription());
                foreach (var filter in _filtersDict)
                {
                    if (filter.Value.SelectedValue != SelectionFilter.EmptyValue)
                        sb.AppendLine(filter.Key + ": " + filter.Value.SelectedValue);
                }

                if (sb.Length > 0)
                    filtersString = "Применённые фильтры:\n" + sb;

                return filtersString;
            }
        }
        
        public bool IsFilterSelectionType { get { return SelectedSelectionType == SelectionType.FilterSelection; } }

        public bool IsValid { get { return ElementsCount > 0; } }

        private void OnSelectByFiltersCommand()
        {
            // The dialog always opens in SelectWith with the view-only option off and gets the
            // current filters, which are null on first use. NormsDeleteMode is set before the
            // window is built.
            var filterVM = new FilterSelectionWindowViewModel(_revitDoc, _elementsCache,
                SelectionMode.SelectWith, _filtersDict, false);
            filterVM.NormsDeleteMode = true;

            var selectWindow = new FilterSelectionWindow(filterVM);
            var res = selectWindow.ShowDialog();

            // ShowDialog returns a nullable bool, and only an explicit true applies the result;
            // cancelling or closing leaves the earlier selection and filters as they were.
            if (res == true)
            {
                // This lands in _filteredElementIds only when filter selection is the current
                // type.
                ElementIds = filterVM.ElementIds;
                _filtersDict = filterVM.FiltersDictionary;
                _filtersSelectionMode = filterVM.SelectedSelectionMode;
                OnPropertyChanged("AppliedFiltersString");
            }
        }

        private void OnDeleteFiltersSelectionCommand()
        {
            if (_filtersDict == null)
                return;

            const string caption = "Предупреждение";
            var text = "Удалить установленные фильтры?";

            if(MessageBox.Show(text, caption, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // Clears the filter result in place rather than swapping in a new one, so anything else
            // holding the same collection, such as the cache passed to the dialog, is emptied too.
            // The all-norms list of quick selection is kept.
            _filteredElementIds?.Clear();

            _filtersDict = null;
            OnPropertyChanged("AppliedFiltersString");
            OnPropertyChanged("ElementsCount");
            OnPropertyChanged("IsValid");
        }

        /// <summary>
        /// It also acts as the CanExecute of the delete-filters command, so the button is disabled
        /// until some filters are accepted.
        /// </summary>
        private bool CanDeleteFiltersSelection()
        {
            return _filtersDict != null;
        }

        private void SelectElements()
        {
            if (SelectedSelectionType == SelectionType.QuickSelection)
            {
                // A null list means it has not been loaded yet; an empty list counts as loaded and
                // is not queried again.
                if(_elementIds == null)
                    ElementIds = SelectAllNormElements();
            }
        }

        private ICollection<ElementId> SelectAllNormElements()
        {
            return SelectionModel.GetAllNormsElementIds(_revitDoc);
        }
    }
}
