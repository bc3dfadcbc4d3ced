/*
 * Declares inventory operations: storing the options that steer later checks, confirming that an
 * LPN holding stock has no pending work against it, and paging through inventory history rows.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inv;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 库存相关方法服务
    /// </summary>
    public partial interface IInvService
    {
        /// <summary>
        /// Replaces the options object that the implementation reads, such as IsLocUnique in the
        /// LPN check.
        /// </summary>
        void SetOptions(InvOptions options);
        /// <summary>
        /// 检查指定的LPN号是否已经不在库存中使用了
        /// </summary>
        /// <param name="lpnId"></param>
        void CheckInvenoryLpnUnused(string lpnId);

        /// <summary>
        /// 测试用
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<inventory_history> SearchInventoryHistory(SearchParameters searchParameters);
    }
}
