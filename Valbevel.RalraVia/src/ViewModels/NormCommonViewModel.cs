/*
 * Presents a Norm as labelled rows in the shared norm panel: part, formula, volume with unit, one
 * row per resource, and a correction row when the norm has one. Ignored norms get no rows. The
 * command opens a corrections dialog for the same norm.
 */
using Valbevel.Common5d.Norms;
using Valbevel.Common5d.UI.DockablePanel.ViewModels;
using Valbevel.CommonUI.Mvvm;
using System.Windows.Input;

namespace Valbevel.RalraVia.ViewModels
{
	class NormCommonViewModel : NormViewModel
	{
		private readonly Norm _source;
		public NormCommonViewModel(Norm norm)
		{
			_source = norm;
			// Created before the ignored check, so the command exists even for ignored norms.
			ViewCorrectionsCommand = new RelayCommand(OnViewCorrectionsCommand);
			if (norm.IsIgnored) 
				return;
			NormProperties.Add(new NormPropertyViewModel("Часть", norm.NormType));
			NormProperties.Add(new NormPropertyViewModel("Формула", norm.Formula));
			NormProperties.Add(new NormPropertyViewModel("Объём работ", norm.Volume + " " + norm.Unit));
			if (norm.HasCorrection)
			{
				NormCorrections.Add(new NormPropertyViewModel("Поправка", norm.GetCorrectionString()));
			}
			if (norm.HasResources)
			{
				foreach (var resource in norm.Resources)
				{
					// Falls back to the base code when the resource has no code of its own, and
					// shows the calculated Fnorm instead of Norm when the resource requires a
					// calculated value.
					var code = string.IsNullOrWhiteSpace(resource.Code) ? resource.Basecode : resource.Code;
					var value = resource.MustHaveCalculatedValue ? resource.Fnorm : resource.Norm;
					NormProperties.Add(new NormPropertyViewModel($"{code} {resource.Name}", $"{ value } {resource.Unit}"));
				}
			}
		}
		public override ICommand ViewCorrectionsCommand { get; }

		public override string FullName => _source.Code + " " + _source.Name;
		public override bool HasCorrection => _source.HasCorrection;
		public override bool IsIgnored => _source.IsIgnored;

		private void OnViewCorrectionsCommand(object obj)
		{
			new NormCorrectionsViewModel
			{
				NormName = _source.Name,
				Corrections = _source.Corrections
			}.ShowDialog();
		}
	}
}
