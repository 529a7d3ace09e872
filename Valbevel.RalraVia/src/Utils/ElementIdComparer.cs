/*
 * Treats two Revit elements as equal when their UniqueId strings match, so sets and Distinct see
 * one element once.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Valbevel.RalraVia.Utils
{
    public class ElementIdComparer : IEqualityComparer<Element>
    {
        public bool Equals(Element x, Element y)
        {
            // Two nulls count as equal; null against any element does not.
            if (x is null)
            {
                return y is null;
            }
            else if (y is null)
            {
                return false;
            }

            return x.UniqueId == y.UniqueId;
        }
        public int GetHashCode(Element obj)
        {
            // Hashes the same UniqueId that Equals compares, so equal elements always share a hash
            // code.
            return obj.UniqueId.GetHashCode();
        }
    }
}
