/*
 * Holds one warning group for display: its heading and the Revit elements listed under it.
 */
using Valbevel.RalraVia.Model;
using System.Collections.ObjectModel;

namespace Valbevel.RalraVia.ViewModels
{
    public class WarningViewModel
    {
        public string WarningName { get; set; }
        public ObservableCollection<WarningElement> Elements { get; set; }
        public WarningViewModel() { }
    }
}
