/*
 * Dialog for choosing a classification item from a tree bound to the given view model. It closes
 * with a true result either from the OK button or from a double click on a classification item
 * while OK is enabled. The first tree column is stretched to fill whatever width the other columns
 * leave.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Valbevel.RalraVia.Controls;
using Valbevel.RalraVia.ViewModels;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.Windows
{
    /// <summary>
    /// Логика взаимодействия для ClassificationWindow.xaml
    /// </summary>
    public partial class ClassificationWindow : Window
    {
       
        public ClassificationWindow(ClassificationWindowViewModel vm)
        {
            this.InitializeComponent();
            WindowExtension.SetOwner(this);

            this.DataContext = vm;
        }
               
        private void OnButtonOkClick(object sender, RoutedEventArgs e)
        {
            this.CloseSuccess();
        }

        private void TreeViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is TreeViewItem t)
            {
                if (t.DataContext is ClassificationItemViewModel)
                {
                    // The OK button's enabled state also gates the double click, so a node that OK
                    // would not accept cannot be accepted this way either.
                    if (this.btnOK.IsEnabled == true)
                    {
                        e.Handled = true;
                        CloseSuccess();
                    }
                }
            }
        }

        /// <summary>
        /// Закрытие окна с успешным результатом
        /// </summary>
        private void CloseSuccess()
        {
            // Setting DialogResult throws when the window was not opened with ShowDialog, and the
            // empty catch drops that exception and any exception from Close.
            try
            {
                this.DialogResult = true;
                this.Close();
            }
            catch
            { }
        }


        /// <summary>
        /// Авторасширения колонки с текстом
        /// </summary>
        private void classificationTree_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is TreeListView tree)
            {
                // Example: a tree 600 wide with a 17-wide scroll bar and columns 1 and 2 at 100
                // and 80 gives column 0 a width of 403. The scroll bar width is reserved even when
                // no bar is shown.
                double width = tree.ActualWidth - SystemParameters.VerticalScrollBarWidth;

                for (int i = 1; i < tree.Columns.Count; i++)
                {
                    width -= tree.Columns[i].Width;
                }

                tree.Columns[0].Width = width;
            }
        }
       
    }
}
