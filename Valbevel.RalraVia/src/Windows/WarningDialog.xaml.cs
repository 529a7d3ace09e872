/*
 * A confirmation window that binds its XAML to its own header, message and footer strings. These
 * properties raise no change notifications, so they must be set before the window loads; OK closes
 * it with a true result.
 */
using System.Windows;

namespace Valbevel.RalraVia.Windows
{
	/// <summary>
	///   Логика взаимодействия для WarningDialog.xaml
	/// </summary>
	public partial class WarningDialog : Window
	{
		public WarningDialog()
		{
			this.InitializeComponent();
			this.DataContext = this;
		}
		
		// украшение заголовка
		public string MessageHeader { get; set; }
		
		// предупреждение
		public string Message { get; set; }
		
		// действие
		public string MessageFooter { get; set; }

		private void OnButtonOkClick(object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
			this.Close();
		}
	}
}
