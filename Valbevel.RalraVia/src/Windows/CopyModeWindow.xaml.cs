/*
 * Modal dialog that is its own data context, so the caller reads the chosen SelectedCopyMode from
 * the window after OK returns a true result.
 */
using System.Windows;
using Valbevel.RalraVia.Enumerations;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.Windows
{
    /// <summary>
    /// Логика взаимодействия для CopyModeWindow.xaml
    /// </summary>
    public partial class CopyModeWindow : Window
    {
        public CopyMode SelectedCopyMode { get; set; }

        public CopyModeWindow()
        {
            this.DataContext = this;
            WindowExtension.SetOwner(this);
            this.InitializeComponent();
        }

        private void OnButtonOkClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

    }
}
