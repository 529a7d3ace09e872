/*
 * Compares two lists as multisets and hashes them in an order-independent way, so both methods
 * agree on lists that differ only in order.
 */
using System.Collections.Generic;
using System.Linq;

namespace Valbevel.RalraVia.Utils
{
    public static class ListsComparer
    {
        public static bool CheckListsEquality<T>(this IList<T>? first, IList<T>? second)
        {
            if (first == null && second == null)
            {
                return true;
            }

            // By the time Count is read, both lists are known to be non-null.
            if ((first == null && second != null) || (first != null && second == null) || first.Count != second.Count)
            {
                return false;
            }

            // Order is ignored but duplicates are counted, so [a,a,b] and [a,b,b] are not equal.
            return first.All(item => first.Count(x => Equals(x, item)) == second.Count(x => Equals(x, item)));
        }

        public static int GetListElementsHashCode<T>(this IList<T>? list)
        {
            if (list == null || list.Count == 0)
            {
                return 0;
            }

            // XOR does not depend on order, so [a,b] and [b,a] hash alike; equal pairs cancel, so
            // [a,a] hashes to 0, as do empty and null lists.
            int hashCode = list.First().GetHashCode();
            for (int i = 1; i < list.Count; i++)
            {
                hashCode ^= list[i].GetHashCode();
            }
            return hashCode;
        }
    }
}
