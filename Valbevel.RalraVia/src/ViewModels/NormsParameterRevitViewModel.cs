/*
 * Wraps a Revit-side NormsParameter for the panel, reading name, value and unit from the source on
 * each access. The layer id is fixed at construction, with -1 for element-level.
 */
using Valbevel.RalraVia.Model;


namespace Valbevel.RalraVia.ViewModels
{
    internal class NormsParameterRevitViewModel : NormsParameterViewModel
    {
        private NormsParameter _sourceParam;
        private int _layerId;

        public NormsParameterRevitViewModel(NormsParameter sourceParam, int layerId = -1)
        {
            _sourceParam = sourceParam;
            _layerId = layerId;
        }
        public override string Name => _sourceParam.Name;

        /// <summary>
        /// Value is turned into text with its own ToString each time it is read.
        /// </summary>
        public override string Value => _sourceParam.Value.ToString();

        public override string NormUnit => _sourceParam.NormUnit;

        public override int LayerId => _layerId;
    }
}
