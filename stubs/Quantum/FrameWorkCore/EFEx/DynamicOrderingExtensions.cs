// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx), which can't be had: query.OrderBy("LOC desc, SKU_ID"),
// a query ordered by a text sort (property names, each optionally followed by asc or desc), through System.Linq.Dynamic.Core.
namespace Quantum.FrameWorkCore.EFEx
{
    using global::System.Linq;

    public static class DynamicOrderingExtensions
    {
        /// <summary>The query ordered by the text sort; an empty sort leaves it as it is.</summary>
        public static IQueryable<T> OrderBy<T>(this IQueryable<T> source, string ordering)
        {
            if (string.IsNullOrWhiteSpace(ordering))
                return source;
            return global::System.Linq.Dynamic.Core.DynamicQueryableExtensions.OrderBy(source, ordering);
        }
    }
}
