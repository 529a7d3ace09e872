/*
 * Code-behind whose constructor only loads the window's XAML through InitializeComponent.
 */
using System.Windows;

namespace Valbevel.Common5d.UI.DockablePanel.Views
{
    public partial class NormCorrectionsWindow : Window
    {
        public NormCorrectionsWindow()
        {
            InitializeComponent();
        }
    }
}
