/*
 * Window that sets its owner through WindowExtension.SetOwner and shows the given correction view
 * model as its data context, with no code-behind logic of its own.
 */
using System.Windows;
using Valbevel.RalraVia.ViewModels;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.Windows
{
     
    public partial class CorrectionWindow : Window
    {
        public CorrectionWindow(CorrectionWindowViewModel vm)
        {
            this.InitializeComponent();
            WindowExtension.SetOwner(this);

            this.DataContext = vm;
        }
    }
}
