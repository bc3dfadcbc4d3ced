/*
 * Declares inventory queries by lot, location and container, a check on whether a count may be
 * taken, and the setting of the record count.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;
using System.ServiceModel;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Read-only. No member here changes inventory.
    /// </summary>
    public interface IInventoryQueryService
    {
        /// <summary>
        /// 查询vInvLotLocLpnQueryDTO
        /// </summary>
        /// <param name="searchParam"></param>
        /// <returns></returns>
        List<VInvLotLocLpnQueryDTO> SearchVInvLotLocLpnQuery(SearchParameters searchParam);

        /// <summary>
        /// Answers with a bool for the given search, without returning any rows.
        /// </summary>
        bool IsCanGetCount(SearchParameters searchParam);

        /// <summary>
        /// 设置库存记录数，保留到外部
        /// </summary>
        /// <param name="searchParam"></param>
        /// <returns></returns>
        void SetVInvLotLocLpnCaseCount(SearchParameters searchParam,string sqlWhere = null);
    }
}
