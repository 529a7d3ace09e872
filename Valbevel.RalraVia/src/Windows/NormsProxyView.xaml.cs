/*
 * Property grid whose cells are edited through a TextBox. Entering edit mode focuses the box and
 * selects all of its text, so typing replaces the value. Leaving edit mode with a validation error
 * rolls the text back.
 */
using System.Windows.Controls;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.Windows
{
    /// <summary>
    /// Логика взаимодействия для NormsProxyView.xaml
    /// </summary>
    public partial class NormsProxyView : UserControl
    {
        public NormsProxyView()
        {
            this.InitializeComponent();
        }

        private void PropertyTable_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        { 
            var editingElement = e.EditingElement;
            if (editingElement != null)
            {
                TextBox textBox = editingElement.FindVisualChild<TextBox>();
                if (textBox != null)
                {
                    textBox.Focus();
                    textBox.SelectAll();
                }
            }
        }

        private void PropertyTable_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            TextBox editingTextBox = e.EditingElement.FindVisualChild<TextBox>();
            if (editingTextBox == null)
                return;

            // Undo reverts the box's last change, and Cancel is then read from the state after the
            // undo. If the restored text is valid, the edit commits it. If the error remains, the
            // edit is cancelled and the cell stays in edit mode.
            if (Validation.GetHasError(editingTextBox) == true)
                editingTextBox.Undo();

            e.Cancel = Validation.GetHasError(editingTextBox);
        }   
        
    }
}
