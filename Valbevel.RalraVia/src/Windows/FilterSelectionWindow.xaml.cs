/*
 * Dialog for editing filters in a grid bound to the given view model, where OK closes it with a
 * true result.
 */
using System.Windows;
using System.Windows.Controls;
using Valbevel.RalraVia.Utils;
using Valbevel.RalraVia.ViewModels;

namespace Valbevel.RalraVia.Windows
{
    public partial class FilterSelectionWindow : Window
    {
       
        public FilterSelectionWindow(FilterSelectionWindowViewModel vm)
        {
            this.InitializeComponent();
            WindowExtension.SetOwner(this);

            this.DataContext = vm;
        }
               
        private void OnButtonOkClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void DataGrid_GotFocus(object sender, RoutedEventArgs e)
        {
            // This is an exact type check. When focus lands on a cell itself, editing starts at
            // once, so a single click enters edit mode. BeginEdit runs first so that the cell's
            // editing content exists when the ComboBox is searched for, and its list is then
            // dropped open.
            if (e.OriginalSource.GetType() == typeof(DataGridCell))
            {
                DataGrid grid = (DataGrid)sender;
                grid.BeginEdit(e);
                ComboBox combo = (e.OriginalSource as DataGridCell).FindVisualChild<ComboBox>();
                if (combo != null)
                    combo.IsDropDownOpen = true;
            }
        }

       
    }
}
