/*
 * Base for a norm row. The panel builds NormRevitViewModel and NormCommonViewModel instances typed
 * as this class, and a layer's first norm's IsIgnored decides whether that layer is shown.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Valbevel.CommonUI.Mvvm;
using Valbevel.Common5d.UI.DockablePanel.ViewModels;

namespace Valbevel.RalraVia.ViewModels
{
    public abstract class NormViewModel: ObservableObject
    {
        /// <summary>
        /// Both lists start empty and cannot be replaced, only filled.
        /// </summary>
        public List<NormPropertyViewModel> NormProperties { get; } = new List<NormPropertyViewModel>();
        public List<NormPropertyViewModel> NormCorrections { get; } = new List<NormPropertyViewModel>();
        public abstract ICommand ViewCorrectionsCommand { get; }
        public abstract string FullName { get;  }
        public abstract bool HasCorrection { get; }
        public abstract bool IsIgnored { get; }
    }
}
