using System.Collections.Generic;

namespace SCM.WMS7.DTO.Infrastructure
{
    /// <summary>
    /// A page of results in the data-table format: echo, record counts and the rows.
    /// </summary>
    public class QueryResult<T>
    {
        public string SEcho { get; set; }
        public int ITotalRecords { get; set; }
        public int ITotalDisplayRecords { get; set; }
        public IEnumerable<T> AaData { get; set; }
    }
}
