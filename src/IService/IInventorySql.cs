/*
 * Declares inventory SQL access: date-based expiry searches, inventory found by shipping ids, and
 * two methods that return inventory card strings without arguments.
 */
using System;
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Its first three members match the date searches in IInvService.
    /// </summary>
    public interface IInventorySql
    {
        List<vinventory> SearchExipredByDate(DateTime date);

        List<vinventory> SearchExipredByShelfLifeOTDays(DateTime date);

        List<vinventory> SearchIncomingAndExipredByShelfLifeOTDays(DateTime date);

        /// <summary>
        /// 根据出库单ids，查询出出库时使用的库存
        /// </summary>
        /// <param name="shippingHistoryIds"></param>
        /// <returns></returns>
        List<inv_lot_loc_lpn_case> GetInventoryByShippingIds(List<string> shippingHistoryIds);

        /// <summary>
        /// Takes no arguments and returns a string. GetInvCardDetail has the same shape.
        /// </summary>
        string GetInvCardMain();

        string GetInvCardDetail();
    }
}
