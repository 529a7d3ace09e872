using System.Windows;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.Windows
{
    /// <summary>
    /// Логика взаимодействия для NormsDeleteSimpleWindow.xaml
    /// </summary>
    public partial class NormsDeleteSimpleWindow : Window
    {
        /// <summary>
        /// The window binds to its own two flags; read them after ShowDialog returns true.
        /// </summary>
        public NormsDeleteSimpleWindow()
        {           
            this.InitializeComponent();
            WindowExtension.SetOwner(this);
            // DataContext is set after InitializeComponent, so bindings re-evaluate once it is
            // assigned.
            this.DataContext = this;
        }

        /// <summary>
        /// Нужно ли удалять номера смет из моделей
        /// </summary>
        public bool NeedToDeleteEstimateNo { get; set; }
        /// <summary>
        /// нужно ли удалять назначенные пользователем параметры классификатора
        /// </summary>
        public bool NeedToDeleteClassificatorParameter { get; set; }

        private void OnButtonOkClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
    }
}
