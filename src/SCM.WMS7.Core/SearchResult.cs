/*
 * A List of rows under its own name; the second constructor copies the given rows in order.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Core
{
    /// <summary>The rows of a search.</summary>
    public class SearchResult<T> : List<T>
    {
        public SearchResult()
        {
        }

        public SearchResult(IEnumerable<T> rows) : base(rows)
        {
        }
    }
}
