/*
 * Holds the choices made in the norms export dialog: the output format, an estimate number and
 * whether to export only the selected elements. The Have flags are plain properties that the
 * caller fills in. IsArpsNormsExportFormat is computed from the format, and the format setter
 * raises its change.
 */
using Valbevel.CommonUI.Mvvm;
using Valbevel.RalraVia.Enumerations;

namespace Valbevel.RalraVia.ViewModels
{
    public class NormsExportModeWindowViewModel : ObservableObject
    {
        private bool _exportSelected;

        private NormsExportFormat _normsExportFormat;
        /// <summary>
        /// Starts empty rather than null, so bindings and callers get a string before the user
        /// types anything.
        /// </summary>
        private string _estimateNo = string.Empty;

        public NormsExportModeWindowViewModel()
        {
        }

        /// <summary>
        /// Every format except plain XML goes through the ARPS converter, so a new enum value is
        /// treated as Arps here.
        /// </summary>
        public bool IsArpsNormsExportFormat
        {
            get
            {
                return SelectedNormsExportFormat != NormsExportFormat.Xml;
            }
        }

        public bool ExportSelected
        {
            get
            {
                return _exportSelected;
            }
            set
            {
                Set(ref _exportSelected, value);
            }
        }

        /// <summary>
        /// These auto-properties raise no change notification, so they must be set before the view
        /// binds to them.
        /// </summary>
        public bool HaveSelected { get; set; }

        public bool HaveWithoutNorms { get; set; }

        public bool HaveErrorNorms { get; set; }

        public bool HaveWithoutNormsInSelection { get; set; }

        public bool HaveErrorNormsInSelection { get; set; }

        public NormsExportFormat SelectedNormsExportFormat
        {
            get { return _normsExportFormat; }
            set
            {
                Set(ref _normsExportFormat, value);
                // The derived flag has no setter of its own, so it is raised here whenever the
                // format changes.
                OnPropertyChanged("IsArpsNormsExportFormat");
            }
        }

        public string EstimateNo
        {
            get { return _estimateNo; }
            set { Set(ref _estimateNo, value); }
        }
    }
}
