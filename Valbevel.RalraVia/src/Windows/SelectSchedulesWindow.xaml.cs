/*
 * A dialog for choosing schedules, bound to a SelectSchedulesViewModel. It forwards raw key-down
 * and key-up events to the view model's commands and closes with a true result on OK.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Valbevel.RalraVia.Utils;
using Valbevel.RalraVia.ViewModels;

namespace Valbevel.RalraVia.Windows
{
    /// <summary>
    ///   Логика взаимодействия для SelectSchedulesWindow.xaml
    /// </summary>
    public partial class SelectSchedulesWindow : Window
    {
        public SelectSchedulesWindow(SelectSchedulesViewModel vm)
        {
            this.InitializeComponent();
            this.SetOwner();
            this.DataContext = vm;
        }

        private void OnButtonOkClick(object sender, RoutedEventArgs e)
        {
            CloseSuccess();
        }

        // Shift held while ticking extends the choice over a range; the view model reads the keys.
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            (DataContext as SelectSchedulesViewModel)?.PreviewKeyDownCommand.Execute(e);
        }

        /// <summary>
        /// Pairs with the key-down forwarding so that the view model sees key releases as well as
        /// presses.
        /// </summary>
        private void OnPreviewKeyUp(object sender, KeyEventArgs e)
        {
            (DataContext as SelectSchedulesViewModel)?.PreviewKeyUpCommand.Execute(e);
        }

        private void CloseSuccess()
        {
            // Setting DialogResult throws when the window was not opened with ShowDialog; the
            // exception is swallowed, and Close is then never reached.
            try
            {
                this.DialogResult = true;
                this.Close();
            }
            catch (Exception)
            {
            }
        }
    }
}
