// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx.DynamicSearch.Model), which can't be had: declared from its uses in src/.

namespace Quantum.FrameWorkCore.EFEx.DynamicSearch.Model
{
    using global::System.Collections.Generic;

    /// <summary>
    /// The conditions of a dynamic search (see <see cref="ConditionItem"/>).
    /// </summary>
    public class QueryModel
    {
        private List<ConditionItem> items = new List<ConditionItem>();

        public List<ConditionItem> Items
        {
            get { return items ?? (items = new List<ConditionItem>()); }
            set { items = value; }
        }
    }
}
