/*
 * Code-behind for a user control that only loads its XAML markup.
 */
using System.Windows.Controls;

namespace Valbevel.RalraVia.Windows
{
    public partial class ParamsView : UserControl
    {
        public ParamsView()
        {
            this.InitializeComponent();
        }
    }
}
