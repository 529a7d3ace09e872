/*
 * Holds a norm name and its corrections for display in a NormCorrectionsWindow.
 */
using Valbevel.Common5d.Norms;
using Valbevel.CommonUI.Mvvm;
using System.Collections.Generic;

namespace Valbevel.Common5d.UI.DockablePanel.ViewModels
{
    public class NormCorrectionsViewModel : BaseWindowViewModel<Views.NormCorrectionsWindow>
    {
        public string NormName { get; set; }

        /// <summary>
        /// Settable list that stays null until assigned.
        /// </summary>
        public List<Correction> Corrections { get; set; }
    }
}
