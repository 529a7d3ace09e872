using System.Windows.Controls;

namespace Valbevel.Common5d.UI.DockablePanel.Views
{
    /// <summary>
    /// Interaction logic for NormView.xaml
    /// </summary>
    public partial class NormView : UserControl
    {
        /// <summary>
        /// Only loads the XAML: tglNorm plus the normsDataGrid and dgDisplayCorrection grids.
        /// </summary>
        public NormView()
        {
            InitializeComponent();
        }
      
    }
}
