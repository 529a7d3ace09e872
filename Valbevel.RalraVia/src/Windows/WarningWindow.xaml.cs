/*
 * A window that shows a WarningWindowViewModel through its XAML bindings and has no logic of its
 * own.
 */
using System.Windows;
using Valbevel.RalraVia.Utils;
using Valbevel.RalraVia.ViewModels;

namespace Valbevel.RalraVia.Windows
{
	public partial class WarningWindow : Window
	{
		public WarningWindow(WarningWindowViewModel vm)
		{
			this.InitializeComponent();
			this.SetOwner();
			this.DataContext = vm;
		}
	}
}
