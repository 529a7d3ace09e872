/*
 * A dialog bound to a SelectionWindowViewModel whose OK button closes it with a true result; any
 * other close makes ShowDialog return false.
 */
using System.Windows;
using Valbevel.RalraVia.Utils;
using Valbevel.RalraVia.ViewModels;

namespace Valbevel.RalraVia.Windows
{
    /// <summary>
    ///   Логика взаимодействия для SelectionWindow.xaml
    /// </summary>
    public partial class SelectionWindow : Window
    {
        public SelectionWindow(SelectionWindowViewModel vm)
        {
            this.InitializeComponent();
            this.SetOwner();
            this.DataContext = vm;
        }

        private void OnButtonOkClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
    }
}
