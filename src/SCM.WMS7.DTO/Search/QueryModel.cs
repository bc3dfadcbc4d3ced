using System;
using System.Linq.Expressions;

namespace SCM.WMS7.DTO.Search
{
    /// <summary>A typed query: the row condition and the tenant it runs for.</summary>
    public class QueryModel<T>
    {
        public Expression<Func<T, bool>> Where { get; set; }

        public string TenantID { get; set; }
    }
}
