/*
 * WPF dialog that binds its own EstimateNo property for editing; clicking OK closes it with
 * DialogResult set to true.
 */
using System.Windows;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.Windows;

public partial class EstimateNoDialog : Window
{
    public EstimateNoDialog()
    {
        InitializeComponent();
        this.SetOwner();
        DataContext = this;
    }

    public string EstimateNo { get; set; }

    private void OnButtonOkClick(object sender, RoutedEventArgs e)
    {
        // Setting this to true makes the caller's ShowDialog return true.
        DialogResult = true;
        this.Close();
    }
}
