/*
 * Confirms how norms are exported, bound to an export-mode view model. Before closing with a true
 * result, OK may show up to two warnings. The first appears when the selected-only box is ticked.
 * The second lists unassigned or miscalculated norms in either the selection or the whole model,
 * chosen by vm.ExportSelected. Declining either warning returns early and leaves the window open.
 */
using System.Windows;
using Valbevel.RalraVia.Utils;
using Valbevel.RalraVia.ViewModels;

namespace Valbevel.RalraVia.Windows
{
    /// <summary>
    /// Логика взаимодействия для NormsExportModeWindow.xaml
    /// </summary>
    public partial class NormsExportModeWindow : Window
    {
       
        public NormsExportModeWindow(NormsExportModeWindowViewModel vm)
        {
            this.InitializeComponent();
            WindowExtension.SetOwner(this);

            this.DataContext = vm;
        }
              
        private void OnButtonOkClick(object sender, RoutedEventArgs e)
        {
            if (this.cbSelectedOnly.IsChecked == true)
            {
                var res = MessageBox.Show("Внимание!\nПри частичной выгрузке Вы сами должны контролировать полноту выгруженной в сметную программу информации",
                                         "Предупреждение", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                if (res != MessageBoxResult.OK)
                    return;
            }

            if (this.DataContext is NormsExportModeWindowViewModel vm)
            {
                // Each pair of flags is read for the scope being exported, and text names that
                // scope in the message. Example: exporting a selection that has unassigned norms
                // but no calculation errors produces the header plus one line, and only Yes
                // continues.
                var withoutNorms = vm.ExportSelected ? vm.HaveWithoutNormsInSelection : vm.HaveWithoutNorms;
                var errorNorms = vm.ExportSelected ? vm.HaveErrorNormsInSelection : vm.HaveErrorNorms;
                var text = vm.ExportSelected ? "выборки" : "модели";

                string str = string.Empty;
                if (withoutNorms)
                    str += $"- Сметные нормы назначены не для всех элементов {text}!\n";
                if (errorNorms)
                    str += $"- Не все сметные нормы {text} корректно рассчитаны!\n";

                if (str != string.Empty)
                {
                    str = $"При анализе {text} были обнаружены следующие проблемы:\n" + str;
                    str += "\nПродолжить?";

                    var res = MessageBox.Show(str, "Предупреждение", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (res != MessageBoxResult.Yes)
                        return;
                }
            }

            this.DialogResult = true;
            this.Close();
        }
    }
}
