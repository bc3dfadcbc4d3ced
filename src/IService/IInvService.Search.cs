/*
 * Declares the search part of the partial inventory interface. It covers queries over the
 * inventory view, the inventory table and sku-by-location rows, plus location lookups. There are
 * also searches by unique key and expiry searches by date. History building and empty-container
 * lookups are included too.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.ServiceModel;
using SCM.WMS7.DTO.Query;
using System.Linq.Expressions;
using System;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Framework.EFExtend.Common;

namespace SCM.WMS7.Service.IService
{
    public partial interface IInvService
    {
        /// <summary>
        /// Searches the vinventory view. Search below returns inv_lot_loc_lpn_case entities
        /// instead.
        /// </summary>
        List<vinventory> VSearch(SearchParameters search);

        List<inv_lot_loc_lpn_case> Search(SearchParameters search);

        List<vinv_sku_loc> SearchInvSkuLoc(SearchParameters search);

        /// <summary>
        /// Filters with a QueryModel. The overload below takes a LINQ expression over
        /// inv_lot_loc_lpn_case.
        /// </summary>
        List<string> SearchLocs(QueryModel search);

        List<string> SearchLocs(Expression<Func<inv_lot_loc_lpn_case, bool>> search);

        /// <summary>
        /// 根据唯一键获取
        /// -Id：
        /// -RefId:
        /// -BillNo:单号
        /// -LotNo:批次号
        /// -ExternLotNo:外部批次
        /// </summary>
        /// <param name="field"></param>
        /// <param name="uniqueKey"></param>
        /// <returns></returns>
        List<VInventoryQueryDTO> GetByUniqueKey(string field, string uniqueKey);

        /// <summary>
        /// 查询库存表中，到期的库存
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        List<vinventory> SearchExipredByDate(DateTime date);

        /// <summary>
        /// 查询库存中，已过出库时限的库存
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        List<vinventory> SearchExipredByShelfLifeOTDays(DateTime date);

        /// <summary>
        /// Uses the same DateTime parameter as the two expiry searches above.
        /// </summary>
        List<vinventory> SearchIncomingAndExipredByShelfLifeOTDays(DateTime date);

        /// <summary>
        /// Returns one SyncResult for the whole build rather than a list.
        /// </summary>
        SyncResult BuildInvHistory(InventoryHistoryCondition condition);

        SyncResult BuildInvBeginEndHistory(InventoryHistoryBeginEndCondition condition);

        /// <summary>
        /// isExcuteCurrentDay is a string flag with default "N", not a bool.
        /// </summary>
        void AutoExecInsetInvHis(DateTime snapshotDate, string isExcuteCurrentDay = "N");

        /// <summary>
        /// lpnIds is optional and defaults to null.
        /// </summary>
        List<EmptyInvLpnQueryDTO> SearchEmptyLpnInvs(string skuId, List<string> lpnIds = null);
    }
}
