/*
 * Picker for a stored exchange. The window is its own data context, so the caller fills Exchanges
 * before showing it and reads SelectedExchange afterwards.
 */
using System.Collections.Generic;
using System.Windows;
using Valbevel.Common5d.Infrastructure.Database5d;

namespace Valbevel.RalraVia.Windows
{
    /// <summary>
    /// Логика взаимодействия для LoadFromDbWindow.xaml
    /// </summary>
    public partial class LoadFromDbWindow : Window
    {
        public LoadFromDbWindow()
        {
            this.InitializeComponent();
            DataContext = this;
        }

        /// <summary>
        /// The document's stored exchanges, newest first.
        /// </summary>
        public List<Exchange5d> Exchanges { get; set; }

        public Exchange5d SelectedExchange { get; set; }

        private void OnButtonOkClick(object sender, RoutedEventArgs e)
        {
            // Assigning DialogResult on a modal window closes it, so pressing OK with nothing
            // selected closes the window with false.
            DialogResult = SelectedExchange != null;
        }
    }
}
