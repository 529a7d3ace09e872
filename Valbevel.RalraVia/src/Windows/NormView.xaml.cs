using System.Windows.Controls;

namespace Valbevel.RalraVia.Windows
{
    /// <summary>
    /// UserControl для отображения сметных нормативов
    /// </summary>
    public partial class NormView : UserControl
    {
        /// <summary>
        /// Only the XAML is loaded; the norm data comes from the inherited DataContext.
        /// </summary>
        public NormView()
        {
            this.InitializeComponent();
        }
    }
}
