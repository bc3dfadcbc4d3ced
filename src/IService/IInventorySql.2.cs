/*
 * Declares inventory lookups: three expiry searches by date over vinventory, inventory rows for
 * shipping history ids, and two parameterless report methods that return strings.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IInventorySql
    {     
        List<vinventory> SearchExipredByDate(DateTime date);
        List<vinventory> SearchExipredByShelfLifeOTDays(DateTime date);
        List<vinventory> SearchIncomingAndExipredByShelfLifeOTDays(DateTime date);

        /// <summary>
        /// Takes shipping history ids, not shipping order ids.
        /// </summary>
        List<inv_lot_loc_lpn_case> GetInventoryByShippingIds(List<string> shippingHistoryIds);

        /// <summary>
        /// 获取库存流水汇总报表
        /// </summary>
        /// <returns>库存流水汇总报表</returns>
        string GetInvCardMain();

        /// <summary>
        /// 获取库存卡明细信息
        /// </summary>
        /// <returns>库存流水汇总报表</returns>
        string GetInvCardDetail();
    }
}
