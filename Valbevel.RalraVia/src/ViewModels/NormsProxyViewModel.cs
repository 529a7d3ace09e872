/*
 * Groups the norms, parameters and info text for one element or one layer, as shown in the panel.
 * Each setter also announces the matching Have* flag, so bindings to those flags refresh when a
 * collection or the text is replaced. The flags are not re-announced when items are added to or
 * removed from an existing collection.
 */
using System.Collections.ObjectModel;
using Valbevel.CommonUI.Mvvm;

namespace Valbevel.RalraVia.ViewModels
{
    public class NormsProxyViewModel : ObservableObject
    {
        private ObservableCollection<NormViewModel> _norms;
        private ObservableCollection<NormsParameterViewModel> _params;
        private string _elementInfo;

        public NormsProxyViewModel()
        {
            // Starts with empty collections rather than null, so HaveNorms and HaveParams are
            // false but safe to read.
            Reset();
        }

        public NormsProxyViewModel(
            ObservableCollection<NormViewModel> norms,
            ObservableCollection<NormsParameterViewModel> parameters,
            string elementInfo = null)
        {
            Norms = norms;
            Params = parameters;
            ElementInfo = elementInfo;
        }

        public ObservableCollection<NormViewModel> Norms
        {
            get => _norms;
            private set
            {
                Set(ref _norms, value);
                OnPropertyChanged("HaveNorms");
            }
        }

        public ObservableCollection<NormsParameterViewModel> Params
        {
            get => _params;
            private set
            {
                Set(ref _params, value);
                OnPropertyChanged("HaveParams");
            }
        }

        public string ElementInfo
        {
            get => _elementInfo;
            set
            {
                Set(ref _elementInfo, value);
                OnPropertyChanged("HaveElementInfo");
            }
        }

        /// <summary>
        /// A null collection counts the same as an empty one.
        /// </summary>
        public bool HaveNorms => _norms != null && _norms.Count > 0;
        public bool HaveParams => _params != null && _params.Count > 0;
        /// <summary>
        /// Whitespace-only info counts as no info.
        /// </summary>
        public bool HaveElementInfo => !string.IsNullOrWhiteSpace(_elementInfo);

        /// <summary>
        /// Used by the panel to clear its element view in place, so the same instance stays bound
        /// while its contents are replaced.
        /// </summary>
        public void Reset()
        {
            Norms = new ObservableCollection<NormViewModel>();
            Params = new ObservableCollection<NormsParameterViewModel>();
            ElementInfo = string.Empty;
        }
    }
}
