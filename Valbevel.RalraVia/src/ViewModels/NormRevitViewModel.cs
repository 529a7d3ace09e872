/*
 * Presents a NormModel as labelled rows in the shared norm panel, passing each row's error info
 * and showing "???" wherever a volume or resource usage is invalid. Ignored elements get no rows.
 * The command opens a correction window on a copy of the norm's corrections.
 */
using Valbevel.CommonUI.Mvvm;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.Windows;
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Valbevel.RalraVia.ViewModels
{
	class NormRevitViewModel : NormViewModel
	{
		public NormModel UnderlyingNorm { get; }
		public NormRevitViewModel(NormModel norm)
		{
			UnderlyingNorm = norm;
			ViewCorrectionsCommand = new RelayCommand(o => OnViewCorrectionsCommand());
			if (UnderlyingNorm.IsIgnoredElement)
				return;
			NormProperties.Add(new Common5d.UI.DockablePanel.ViewModels.NormPropertyViewModel("Часть", UnderlyingNorm.NormType));
			NormProperties.Add(new Common5d.UI.DockablePanel.ViewModels.NormPropertyViewModel("Формула", UnderlyingNorm.Formula));
			// Rounds to eight decimals and drops trailing zeros: 2.500000001 shows as 2.5, and
			// 0.000000001 as 0.
			string volume = UnderlyingNorm.IsValidValue ? Math.Round(UnderlyingNorm.Value, 8).ToString("0.########") :"???";
			NormProperties.Add(new Common5d.UI.DockablePanel.ViewModels.NormPropertyViewModel("Объём работ", volume + " " + UnderlyingNorm.NormUnit, UnderlyingNorm.ErrorInfo));
			if (UnderlyingNorm.HasCorrection)
			{
				NormCorrections.Add(new Common5d.UI.DockablePanel.ViewModels.NormPropertyViewModel("Поправка",
					UnderlyingNorm.CorrectionString));
			}
			if (UnderlyingNorm.HasResources)
			{
				foreach (var resource in UnderlyingNorm.Resources)
				{
					string code = string.IsNullOrWhiteSpace(resource.Code) ? resource.BaseCode : resource.Code;
					// A calculated usage is rounded and formatted like the volume; otherwise
					// ResourceNorm is shown as given.
					var usage = resource.IsValidValue
						? (resource.MustHaveCalculatedValue ? Math.Round(resource.FNorm, 8).ToString("0.########") : resource.ResourceNorm)
						: "???";
					NormProperties.Add(new Common5d.UI.DockablePanel.ViewModels.NormPropertyViewModel($"{code} {resource.Name}", $"{ usage} {resource.ResourceUnit}", 
						resource.ErrorInfo));
				}
			}
		}

		public override ICommand ViewCorrectionsCommand { get; }

		public override string FullName => UnderlyingNorm.Code + " " + UnderlyingNorm.Name;
		/// <summary>
		/// Reports false when UnderlyingNorm is null.
		/// </summary>
		public override bool HasCorrection => UnderlyingNorm?.HasCorrection ?? false;
		public override bool IsIgnored => UnderlyingNorm?.IsIgnoredElement ?? false;

		private void OnViewCorrectionsCommand()
		{
			// The window receives a new ObservableCollection filled from Corrections, so adding or
			// removing entries there leaves the norm's own list unchanged.
			var wnd = new CorrectionWindow(new CorrectionWindowViewModel()
			{
				NormName = UnderlyingNorm.Name,
				Corrections = new ObservableCollection<NormCorrection>(UnderlyingNorm.Corrections)
			});
			wnd.ShowDialog();
		}
	}
}
