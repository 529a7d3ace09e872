/*
 * A settings dialog bound to a SettingsWindowViewModel. OK asks the view model for the schedules
 * that were unticked and, if there are any, shows a WarningDialog that lists them. The window
 * closes with a true result only when that list is empty or the user confirms.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Valbevel.RalraVia.Utils;
using Valbevel.RalraVia.ViewModels;

namespace Valbevel.RalraVia.Windows
{
    /// <summary>
    ///   Логика взаимодействия для SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window
    {
        public SettingsWindow(SettingsWindowViewModel vm)
        {
            this.InitializeComponent();
            this.SetOwner();
            this.DataContext = vm;
        }

        private void OnButtonOkClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is SettingsWindowViewModel vm)
            {
                var uncheckedScheduleNames = vm.GetUncheckedScheduleNames();
                if (uncheckedScheduleNames.Any())
                {
                    // The header wording and pronoun depend on the count: one name gives the
                    // singular form, while three give the plural with "(3):" and the names one per
                    // line.
                    bool single = uncheckedScheduleNames.Count == 1;
                    string headerText = $"Была отменена выгрузка {(single ? "спецификации " : $"спецификаций ({uncheckedScheduleNames.Count}):")}";
                    string namesText = string.Join("\n", uncheckedScheduleNames);

                    var msg = new WarningDialog
                    {
                        MessageHeader = headerText,
                        Message = namesText,
					MessageFooter = $"Если с {(single ? "её" : "их")} использованием были назначены сметные нормы, то они могут быть некорректны.\nПродолжить?",
                        Title = Title
                    };
                    // A null result, as from closing the warning without OK, counts as declining
                    // and leaves the settings window open.
                    if (!msg.ShowDialog().GetValueOrDefault())
                    {
                        return;
                    }
                }
            }

            this.DialogResult = true;
            this.Close();
        }

        private void OnCategoriesSettingsDataGridLoaded(object sender, RoutedEventArgs e)
        {
        }

        private void OnButtonsChangeSelectCategoriesClick(object sender, RoutedEventArgs e)
        {
        }

        public static void DataGridSetFocus(DataGrid dataGrid)
        {
            // The grid needs at least one column. The cell is null when the selected row has no
            // generated content, for example when the row is scrolled out of a virtualized grid,
            // and focus is then left unchanged.
            var cell = dataGrid.Columns[0].GetCellContent(dataGrid.SelectedItem)?.Parent as DataGridCell;
            if (cell != null)
            {
                cell.Focus();
            }
        }
    }
}
