/*
 * Confirmation dialog for deleting norms, bound to the given view model. OK returns true, and
 * closing the window any other way leaves the dialog result not true.
 */
using System.Windows;
using Valbevel.RalraVia.Utils;
using Valbevel.RalraVia.ViewModels;

namespace Valbevel.RalraVia.Windows
{
    public partial class NormsDeleteWindow : Window
    {
        public NormsDeleteWindow(NormsDeleteWindowViewModel vm)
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

    }
}
