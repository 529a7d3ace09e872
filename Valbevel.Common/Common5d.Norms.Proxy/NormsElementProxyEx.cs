using System.Collections.Generic;

namespace Valbevel.Common5d.Norms.Proxy
{
    /// <summary>
    /// The proxies kept on one host element (a link instance), as read back from storage.
    /// </summary>
    public class NormsElementProxyEx
    {
        public NormsElementProxyEx(List<NormsElementProxy> elements)
        {
            Elements = elements ?? new List<NormsElementProxy>();
        }

        public List<NormsElementProxy> Elements { get; }
    }
}
