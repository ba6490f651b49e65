using System.Collections.Generic;

namespace Shared.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// The items joined by ", " for logs; an empty text for a null list.
        /// </summary>
        public static string ToArrayString<T>(this IEnumerable<T> items)
        {
            return items == null ? string.Empty : string.Join(", ", items);
        }
    }
}
