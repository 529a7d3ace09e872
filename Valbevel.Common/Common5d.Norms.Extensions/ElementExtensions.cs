using System.Collections.Generic;
using System.Linq;

namespace Valbevel.Common5d.Norms.Extensions
{
    public static class ElementExtensions
    {
        private const string _structureName = "Структура";

        /// <summary>
        /// Layers of the element's compound structure: the Layer nodes of the first parameter
        /// whose Name and Type are both "Структура". Empty for an element without layers.
        /// </summary>
        public static IEnumerable<Layer> GetLayers(this Element element)
        {
            var structure = element?.Parameters?.FirstOrDefault(p => p != null
                && p.Name == _structureName
                && p.Type == _structureName);

            return structure?.Layers?.Where(l => l != null) ?? Enumerable.Empty<Layer>();
        }
    }
}
