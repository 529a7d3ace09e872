using System.Windows;

namespace Valbevel.CommonUI.Mvvm
{
    /// <summary>
    /// A view model that opens its own window, with itself as the window's DataContext.
    /// </summary>
    public class BaseWindowViewModel<TWindow> : ObservableObject where TWindow : Window, new()
    {
        public bool? ShowDialog()
        {
            var window = new TWindow { DataContext = this };
            return window.ShowDialog();
        }
    }
}
