/*
 * Code-behind for a user control whose constructor only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Valbevel.Common5d.UI.DockablePanel.Views
{
    public partial class NormsPanel : UserControl
    {
        public NormsPanel()
        {
            InitializeComponent();
        }

    }
}
