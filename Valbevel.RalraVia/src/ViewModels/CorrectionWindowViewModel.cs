/*
 * Holds the norm name and list of corrections that the correction window binds to.
 */
using Valbevel.CommonUI.Mvvm;
using Valbevel.RalraVia.Model;

namespace Valbevel.RalraVia.ViewModels
{
	public class CorrectionWindowViewModel : ObservableObject
	{
		public string NormName { get; set; }
		public System.Collections.ObjectModel.ObservableCollection<NormCorrection> Corrections { get; set; }
	}
}
