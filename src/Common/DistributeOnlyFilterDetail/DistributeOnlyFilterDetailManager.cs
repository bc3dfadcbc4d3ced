/*
 * Runs an ordered list of detail filters over receipt detail rows and returns the result of the
 * first filter that reports itself valid. It also reports the one match mode that all the filters
 * must share. When there are no filters or no rows, the input comes back untouched.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DistributeOnlyFilterDetail
{
    /// <summary>
    /// 筛选管理器
    /// </summary>
    public class DistributeOnlyFilterDetailManager
    {
        private List<IDistributeOnlyFilterDetail> filters;

        public DistributeOnlyFilterDetailManager(List<IDistributeOnlyFilterDetail> filters)
        {
            this.filters = filters;
        }

        /// <summary>
        /// 是否为满足唯一规则
        /// </summary>
        public bool IsOnlyMatchOne
        {
            get
            {
                // With no filters there is no match mode to report, so it answers false rather
                // than throwing.
                if (filters == null || filters.Count == 0)
                {
                    return false;
                }
                // Every filter must agree; for example, one filter answering true and another
                // false gives two distinct values and throws.
                var distinct = filters.Select(n => n.IsOnlyMatchOne).Distinct().ToList();
                if (distinct.Count > 1)
                {
                    throw new ArgumentException("filters出现不同的match方式", nameof(IsOnlyMatchOne));
                }
                return distinct.First();
            }
        }

        /// <summary>
        /// 筛选
        /// </summary>
        /// <param name="crud"></param>
        /// <param name="details"></param>
        /// <param name="lotInfo">LOT属性</param>
        /// <returns></returns>
        public List<ReceiptDetailQueryDTO> Filter(CrudRepositoryBase crud, List<ReceiptDetailQueryDTO> details, LotAttributeDTO lotInfo)
        {
            if (filters == null || filters.Count == 0)
            {
                return details;
            }
            if (details == null || details.Count == 0)
            {
                return details;
            }
            // List order decides which filter wins. A filter runs before its IsValid is checked,
            // and a filter such as LotAttribute13FilterDetail edits the given list in place, so
            // later filters see its removals.
            foreach (var filter in filters)
            {
                var matchRetDetails = filter.Filter(crud, details, lotInfo);
                //检测到是有效的筛选器，那么不再运行后面的筛选器
                if (filter.IsValid)
                {
                    return matchRetDetails;
                }
            }
            // No filter was valid, so the same list instance is returned.
            return details;
        }
    }
}
