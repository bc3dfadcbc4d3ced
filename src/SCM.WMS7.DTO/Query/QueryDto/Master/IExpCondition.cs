using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SCM.WMS7.DTO.Query.QueryDto.Master
{
    /// <summary>
    /// A query by example: the filled properties of a condition object are the filter, less the
    /// fields cleared, with the column name a field is renamed to.
    /// </summary>
    public interface IExpCondition<T>
    {
        /// <summary>The example object.</summary>
        T Condition { get; }

        /// <summary>Leaves the given fields out of the filter.</summary>
        void ClearFields(params Expression<Func<T, object>>[] fields);

        /// <summary>Filters the given fields under another column name.</summary>
        void ReplaceFields(params (Expression<Func<T, object>> field, string name)[] fields);

        /// <summary>The filter: column name and value of each filled, not cleared field.</summary>
        IDictionary<string, object> GetConditions();
    }
}
