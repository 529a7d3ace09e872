/*
 * Wraps one Revit schedule as a checkable list item. Name reads the schedule's name on each
 * access, and IsChecked raises the change that SelectSchedulesViewModel listens to for its
 * shift-range selection.
 */
using Autodesk.Revit.DB;
using Valbevel.CommonUI.Mvvm;

namespace Valbevel.RalraVia.ViewModels
{
    public class ScheduleViewModel : ObservableObject
    {
        private ViewSchedule _viewSchedule;

        private bool _isChecked;

        public ScheduleViewModel(ViewSchedule schedule)
        {
            _viewSchedule = schedule;
        }

        public ViewSchedule Source
        {
            get { return _viewSchedule; }
        }

        public string Name
        {
            get { return _viewSchedule.Name; }
        }

        public bool IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                Set(ref _isChecked, value);
            }
        }
    }
}
