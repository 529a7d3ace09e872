using System.Windows;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.Windows;

/// <summary>
/// Asks for the estimate number and a description of an export to the 5D database.
/// </summary>
public partial class EstimateNoAndDbSaveDialog : Window
{
    public EstimateNoAndDbSaveDialog()
    {
        InitializeComponent();
        this.SetOwner();
        DataContext = this;
    }

    public string EstimateNo { get; set; }

    public string Description { get; set; }

    private void OnButtonOkClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        this.Close();
    }
}
