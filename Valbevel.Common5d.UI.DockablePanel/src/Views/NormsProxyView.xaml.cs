/*
 * Code-behind for a user control; the constructor just builds the XAML-defined content.
 */
using System.Windows.Controls;

namespace Valbevel.Common5d.UI.DockablePanel.Views
{
    public partial class NormsProxyView : UserControl
    {
        public NormsProxyView()
        {
            InitializeComponent();
        }
     
    }
}
