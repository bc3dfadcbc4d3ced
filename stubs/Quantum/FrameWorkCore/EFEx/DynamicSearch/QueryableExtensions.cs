// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx.DynamicSearch), which can't be had: declared from its uses in src/.

namespace Quantum.FrameWorkCore.EFEx.DynamicSearch
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Globalization;
    using global::System.Linq;
    using global::System.Linq.Expressions;
    using global::System.Reflection;
    using global::Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

    /// <summary>
    /// Turns a <see cref="QueryModel"/> into a LINQ filter: <c>query.Where(search.QueryModel)</c>.
    /// </summary>
    public static class QueryableExtensions
    {
        /// <summary>
        /// Filters the query by the conditions of the model. With a prefix, only the conditions
        /// without a Prefix or with that Prefix apply. Conditions whose field is not a property of
        /// T are left out (query models often carry display fields of the grid).
        /// </summary>
        public static IQueryable<T> Where<T>(this IQueryable<T> source, QueryModel queryModel, string prefix = "")
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            var predicate = QueryableSearcher.BuildPredicate<T>(queryModel, prefix);
            return predicate == null ? source : Queryable.Where(source, predicate);
        }

        /// <summary>Filters the query by the conditions of the search (its paging is not applied).</summary>
        public static IQueryable<T> Where<T>(this IQueryable<T> source, SearchParameters search)
        {
            return Where(source, search?.QueryModel, "");
        }
    }
}
