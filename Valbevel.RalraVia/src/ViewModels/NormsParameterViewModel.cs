/*
 * Common read-only shape that the panel binds to for parameters from either source.
 */
using Valbevel.CommonUI.Mvvm;

namespace Valbevel.RalraVia.ViewModels
{
    public abstract class NormsParameterViewModel: ObservableObject
    {
        public abstract string Name { get; }
        public abstract string Value { get; }
        public abstract string NormUnit { get; }
        /// <summary>
        /// Negative means the parameter belongs to the element, not a layer.
        /// </summary>
        public abstract int LayerId { get; }
    }
}
