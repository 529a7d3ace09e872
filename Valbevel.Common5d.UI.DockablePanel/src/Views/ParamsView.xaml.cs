/*
 * Code-behind for a user control whose constructor loads its markup.
 */
using System.Windows.Controls;

namespace Valbevel.Common5d.UI.DockablePanel.Views
{
    public partial class ParamsView : UserControl
    {
        public ParamsView()
        {
            InitializeComponent();
        }
    }
}
