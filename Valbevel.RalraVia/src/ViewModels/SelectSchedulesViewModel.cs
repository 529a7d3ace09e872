/*
 * Lists every schedule of the document, sorted by name, as checkable items and checks the ones
 * passed in by UniqueId. Select all, deselect all and select-from-settings all check items in
 * bulk. While Shift is held, toggling an item copies the state of the last toggled item to every
 * item between the two. A shared flag turns that range behaviour on and off, and bulk operations
 * switch it off while they run so each individual change does not spread across a range.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Valbevel.CommonUI.Mvvm;
using Valbevel.RalraVia.RevitExtensions;

namespace Valbevel.RalraVia.ViewModels
{
    public class SelectSchedulesViewModel : ObservableObject
    {
        /// <summary>
        /// Used as a set of UniqueIds: a lookup keyed by the id itself allows duplicate ids and
        /// gives Contains, which a dictionary would not accept for duplicates.
        /// </summary>
        private ILookup<string, string> _schedulesForExportIds;

        /// <summary>
        /// True only while a Shift key is down, as set by the preview key handlers.
        /// </summary>
        private bool _expandedSelectionMode;
        private string _savePath;

        #region Commands
        public ICommand SelectAllCommand { get; private set; }
        public ICommand DeselectAllCommand { get; private set; }
        public ICommand SelectFromSettingsCommand { get; private set; }

        public ICommand PreviewKeyDownCommand { get; }
        public ICommand PreviewKeyUpCommand { get; }
        #endregion

        public SelectSchedulesViewModel(Document revitDoc, IList<ViewSchedule> selectedSchedules)
        {
            var schedules = revitDoc.GetAllSchedules(false);
            Schedules = schedules.Select(s => new ScheduleViewModel(s)).OrderBy(vm => vm.Name).ToList();

            // This runs before the handlers are attached, so the first check marks neither set
            // _lastCheckedIndex nor start a range.
            SetCheckedIds(selectedSchedules);

            foreach (var model in Schedules)
                model.PropertyChanged += OnSchedulePropertyChanged;

            var scheduleIds = revitDoc.GetSchedulesForExportIds();
            _schedulesForExportIds = scheduleIds.ToLookup(id => id);

            SelectAllCommand = new RelayCommand(o => OnSelectAllCommand(), o => CanSelectAll());
            DeselectAllCommand = new RelayCommand(o => OnDeselectAllCommand(), o => CanDeselectAll());
            SelectFromSettingsCommand =new RelayCommand(o => OnSelectFromSettingsCommand(), o => CanSelectFromSettings());

            PreviewKeyDownCommand = new RelayCommand(OnPreviewKeyDown);
            PreviewKeyUpCommand = new RelayCommand(OnPreviewKeyUp);
        }

        public List<ScheduleViewModel> Schedules { get; }

        public string SavePath
        {
            get
            {
                return _savePath;
            }
            set
            {
                Set(ref _savePath, value);
            }
        }


        public List<ViewSchedule> GetCheckedSchedules()
        {
            return Schedules
                .Where(s => s.IsChecked)
                .Select(s => s.Source)
                .ToList();
        }


        #region Commands

        private bool CanDeselectAll()
        {
            return Schedules.Any(s => s.IsChecked);
        }

        private void OnDeselectAllCommand()
        {
            SetStateForAllSchedules(false);
        }

        private bool CanSelectAll()
        {
            return Schedules.Any(s => !s.IsChecked);
        }

        private void OnSelectAllCommand()
        {
            SetStateForAllSchedules(true);
        }

        /// <summary>
        /// The flag is saved and restored so a bulk change never spreads a range, while the Shift
        /// state the user is holding is kept. The handler still runs for each item, so afterwards
        /// the last item in the list becomes the range anchor.
        /// </summary>
        private void SetStateForAllSchedules(bool isChecked)
        {
            var isExpandedModeOn = _expandedSelectionMode;
            _expandedSelectionMode = false;

            foreach (var schedule in Schedules)
            {
                schedule.IsChecked = isChecked;
            }

            _expandedSelectionMode = isExpandedModeOn;
        }

        private bool CanSelectFromSettings()
        {
            return _schedulesForExportIds.Any();
        }

        private void OnSelectFromSettingsCommand()
        {
            var isExpandedModeOn = _expandedSelectionMode;
            _expandedSelectionMode = false;

            SetCheckedIds(_schedulesForExportIds);

            _expandedSelectionMode = isExpandedModeOn;
        }

        #endregion


        #region SchedulesCheckerSetter

        /// <summary>
        /// A null list leaves every item as it is; an empty list unchecks them all.
        /// </summary>
        private void SetCheckedIds(IList<ViewSchedule> schedulesToCheck)
        {
            if (schedulesToCheck == null)
                return;

            var idsToCheck = schedulesToCheck.Select(s => s.UniqueId).ToLookup(v => v);
            SetCheckedIds(idsToCheck);
        }

        private void SetCheckedIds(ILookup<string, string> scheduleIds)
        {
            foreach (var schedule in Schedules)
            {
                // Each item is set explicitly, so items that are not in the id set are unchecked
                // rather than left as they were.
                var isChecked = scheduleIds.Contains(schedule.Source.UniqueId);
                schedule.IsChecked = isChecked;
            }
        }
        #endregion


        #region Mouse logic

        /// <summary>
        /// Index of the last item whose IsChecked changed; -1 until the first change, which means
        /// there is no range anchor yet.
        /// </summary>
        private int _lastCheckedIndex = -1;

        private void OnSchedulePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!(sender is ScheduleViewModel) || !string.Equals(e.PropertyName, "IsChecked", StringComparison.Ordinal))
                return;

            // IndexOf compares items by reference, which finds the sender because Schedules is
            // never rebuilt.
            var index = Schedules.IndexOf(sender as ScheduleViewModel);

            if (_expandedSelectionMode && _lastCheckedIndex >= 0 && index != _lastCheckedIndex)
            {
                // The range takes the anchor's state, not the clicked item's. For example, with
                // item 2 checked, holding Shift and clicking item 5 sets items 2 through 5 to
                // checked, including item 5 whatever its new value was.
                var targetState = Schedules[_lastCheckedIndex].IsChecked;

                var minIndex = Math.Min(_lastCheckedIndex, index);
                var maxIndex = Math.Max(_lastCheckedIndex, index);
                for (int i = minIndex; i <= maxIndex; i++)
                {
                    // The handler is detached around each assignment so these changes do not
                    // re-enter it and start new ranges.
                    Schedules[i].PropertyChanged -= OnSchedulePropertyChanged;
                    Schedules[i].IsChecked = targetState;
                    Schedules[i].PropertyChanged += OnSchedulePropertyChanged;
                }
            }

            // Updated after every change, including range fills and bulk operations, so the
            // clicked item becomes the anchor for the next Shift-click.
            _lastCheckedIndex = index;
        }

        private void OnPreviewKeyDown(object o)
        {
            // Command parameters that are not KeyEventArgs are ignored.
            var args = o as KeyEventArgs;
            if (args == null)
                return;

            if (args.Key == Key.LeftShift || args.Key == Key.RightShift)
                _expandedSelectionMode = true;
        }

        private void OnPreviewKeyUp(object o)
        {
            var args = o as KeyEventArgs;
            if (args == null)
                return;

            if (args.Key == Key.LeftShift || args.Key == Key.RightShift)
                _expandedSelectionMode = false;
        }

        #endregion

    }
}
