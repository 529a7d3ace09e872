using System.Windows;

namespace Valbevel.RalraVia.Windows
{
    /// <summary>
    /// Логика взаимодействия для LoadFromDbWindow.xaml
    /// </summary>
    public partial class LoadFromDbWindow : Window
    {
        /// <summary>
        /// Not given an owner, unlike the other dialogs here.
        /// </summary>
        public LoadFromDbWindow()
        {
            this.InitializeComponent();
        }
    }
}
