/*
 * Wraps a Common5d Parameter for the norms panel. Name, Value and unit are read live from the
 * source, and LayerId -1 marks an element-level parameter.
 */
using Valbevel.Common5d.Norms;

namespace Valbevel.RalraVia.ViewModels
{
    internal class NormsParameterCommonViewModel : NormsParameterViewModel
    {
        private Parameter _source;

        public override int LayerId { get; }

        public override string Name => _source.Name;

        public override string Value => _source.Value;

        public override string NormUnit => _source.Unit;

        /// <summary>
        /// The default of -1 matches the panel's rule that negative ids belong to the element.
        /// </summary>
        public NormsParameterCommonViewModel(Parameter source, int layerId = -1)
        {
            _source = source;
            this.LayerId = layerId;
        }
    }
}
