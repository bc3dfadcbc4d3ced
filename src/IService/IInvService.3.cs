/*
 * Declares inventory reads and history building: searches over the vinventory view, the
 * inv_lot_loc_lpn_case table and the vinv_sku_loc view, location id lookups, expiry searches by
 * date, history builders that return a SyncResult, and an empty LPN search.
 */
using AutoMapper;
using Quantum.Applications;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Common;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.PropertySetter;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.IService
{
    public interface IInvService 
    {
        List<vinventory> VSearch(SearchParameters search);
        List<inv_lot_loc_lpn_case> Search(SearchParameters search);
        List<vinv_sku_loc> SearchInvSkuLoc(SearchParameters search);
        /// <summary>
        /// SearchLocs accepts either a dynamic QueryModel or a LINQ expression over
        /// inv_lot_loc_lpn_case.
        /// </summary>
        List<string> SearchLocs(QueryModel search);
        List<string> SearchLocs(Expression<Func<inv_lot_loc_lpn_case, bool>> search);
        List<VInventoryQueryDTO> GetByUniqueKey(string field, string uniqueKey);
        List<vinventory> SearchExipredByDate(DateTime date);
        List<vinventory> SearchExipredByShelfLifeOTDays(DateTime date);
        List<vinventory> SearchIncomingAndExipredByShelfLifeOTDays(DateTime date);
        SyncResult BuildInvHistory(InventoryHistoryCondition condition);
        SyncResult BuildInvBeginEndHistory(InventoryHistoryBeginEndCondition condition);
        /// <summary>
        /// isExcuteCurrentDay is a string flag defaulting to "N", not a bool.
        /// </summary>
        void AutoExecInsetInvHis(DateTime snapshotDate, string isExcuteCurrentDay = "N");
        /// <summary>
        /// lpnIds is optional and defaults to null.
        /// </summary>
        List<EmptyInvLpnQueryDTO> SearchEmptyLpnInvs(string skuId,List<string> lpnIds=null);
    }
}
