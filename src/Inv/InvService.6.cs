/*
 * Builds and maintains daily inventory history snapshots, and checks whether an LPN can be treated
 * as idle. FullInventoryHisotryUdf5 fills INV_UDF5 per SKU: SKUs whose SKU_UDF8 is "PLT" go to
 * ProcessPLT, which bills per distinct LPN, and the rest are billed by quantity, weight or volume.
 * SummaryInventoryHistoryList groups rows on the shared InvSnapshotSummaryFields list, after
 * forcing OWNER_ID into it, and GetSummaryInventoryHistory collapses each group through
 * reflection. GenerateCurrentDayInv rebuilds today's shipped stock, and
 * DeleteNoBillingInventoryHistory removes snapshot rows in batches of 500 before a single commit.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using SCM.WMS7.Model.Enums;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.ExecuteSql;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Model.Enums.DataMining;
using SCM.WMS7.Service.DataMining.Service.Interface;
using SCM.WMS7.Service.DataMining.Models;
using SCM.WMS7.Model.Enums.Inv;
using SCM.WMS7.Service.DataMining;
using System.Data;


namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 库存相关方法服务
    /// </summary>    
    public partial class InvService : IInvService
    {
        /// <summary>
        /// 1.循环库存历史
        /// 2.按sku分组inventory_history
        /// 3.找出对应sku的sku_udf并判断sku_udf8是plt、wgt、qty
        /// </summary>
        /// <param name="cacheOwnerInfo">缓存</param>
        /// <param name="skuPackService">包装</param>
        private void FullInventoryHisotryUdf5(CacheOwnerInfo cacheOwnerInfo, ISkuPackService skuPackService, CrudRepositoryBase crud, List<inventory_history> invHistories)
        {
            // The whole fill is skipped unless the IsFullInvUdf5 flag is on; INV_UDF5 then keeps
            // whatever value it already had.
            if (Options != null && Options.IsFullInvUdf5)
            {
                // UOM groups accepted in the second pass; a SKU whose billing unit falls in any
                // other group is left untouched.
                var skuUdfs = new List<string>() { "WGT", "VOL", "QTY" };
                // Active UOMs are loaded once and matched later by UOM_ID against each SKU's
                // SKU_UDF8.
                var uoms = crud.GetByQuery<uom>(n => n.IS_ACTIVE == "Y");
                //plt的库存历史
                var pltHis = new List<inventory_history>();
                //wgt、vol、qty
                var otherHis = new List<inventory_history>();
                // The key uses SKU_OWNER_ID when it is non-empty and OWNER_ID otherwise, so an
                // empty SKU_OWNER_ID with OWNER_ID "A" is looked up under owner "A".
                foreach (var group in invHistories.GroupBy(n => new { OWNER_ID = string.IsNullOrEmpty(n.SKU_OWNER_ID) ? n.OWNER_ID : n.SKU_OWNER_ID, SKU_ID = n.SKU_ID }))
                { 
                    var skuUdf = cacheOwnerInfo.GetSkuUdf(group.Key.OWNER_ID, group.Key.SKU_ID);
                    // Groups with no sku_udf record land in neither list, so their rows are never
                    // billed.
                    if (skuUdf == null)
                    {
                        continue;
                    }
                    // Exact, case-sensitive match; every other value is routed to the
                    // quantity/weight/volume pass.
                    if (skuUdf.SKU_UDF8 == "PLT")
                    {  //plt 添加到总list
                        pltHis.AddRange(group);
                    }
                    else
                    {
                        otherHis.AddRange(group);
                    }
                }
                ProcessPLT(pltHis, cacheOwnerInfo);

                // Reassigned from SKU_UDF9 for each history, so no rate carries over between SKUs.
                decimal skuUdf5 = 0;
                decimal quantity = 1;//这里包装默认为1
                foreach (var group in otherHis.GroupBy(n => new { OWNER_ID = string.IsNullOrEmpty(n.SKU_OWNER_ID) ? n.OWNER_ID : n.SKU_OWNER_ID, SKU_ID = n.SKU_ID }))
                {
                    // Both the SKU and its udf record must resolve; the SKU itself is only used as
                    // an existence check.
                    var sku = cacheOwnerInfo.GetSku(group.Key.OWNER_ID, group.Key.SKU_ID);
                    sku_udf tempSkuUdf = cacheOwnerInfo.GetSkuUdf(group.Key.OWNER_ID, group.Key.SKU_ID);
                    if (sku == null || tempSkuUdf == null)
                    {
                        continue;
                    }
                    foreach (var his in group)
                    {
                        // If SKU_UDF8 names no active UOM, or one outside the accepted groups,
                        // this history keeps its INV_UDF5.
                        var uomEntity = uoms.FirstOrDefault(n => n.UOM_ID == tempSkuUdf.SKU_UDF8);
                        if (uomEntity == null || !skuUdfs.Contains(uomEntity.UOM_GROUP))
                        {
                            continue;
                        }

                        // SKU_UDF9 holds the per-unit rate that is multiplied into INV_UDF5.
                        skuUdf5 = tempSkuUdf.SKU_UDF9.ConvertString2Decimal();

                        if (uomEntity.UOM_GROUP == "QTY")
                        {
                            // The pack for this history's PACK_ID is loaded and level "3" is read;
                            // a missing level gives a pack quantity of 1.
                            skuPackService.Init(his.PACK_ID);  //获取包装层
                            var packQty = skuPackService.GetPackDetailData("3")?.PACK_QTY ?? 1;
                            // Whole packs are billed, with a null INV_QTY read as 0 and a zero
                            // pack size read as 1. Example: INV_QTY 25, pack 10, rate 2 gives
                            // Ceiling(2.5) = 3, times 2, so "6.000000".
                            his.INV_UDF5 = ((Math.Ceiling((his.INV_QTY ?? 0) / (packQty == 0 ? 1 : packQty)) * skuUdf5)).ToString("f6");
                        }
                        else if (uomEntity.UOM_GROUP == "WGT" || uomEntity.UOM_GROUP == "VOL")
                        {
                            // Billing is linear in quantity. Example: INV_QTY 3.5 at rate 2 gives
                            // "7.000000".
                            his.INV_UDF5 = ((his.INV_QTY * quantity) * skuUdf5).Value.ToString("f6");
                        }
                    }
                }
            }

        }

        /// <summary>
        /// processLpns is shared across all SKU groups, so an LPN already counted for an earlier
        /// group is not billed again for a later one. Only the first row of each group receives the
        /// charge, and the other rows keep their INV_UDF5.
        /// </summary>
        private void ProcessPLT(List<inventory_history> invHistories, CacheOwnerInfo cacheOwnerInfo)
        {
            var processLpns = new List<string>();
            foreach (var group in invHistories.GroupBy(n => new { OWNER_ID = string.IsNullOrEmpty(n.SKU_OWNER_ID) ? n.OWNER_ID : n.SKU_OWNER_ID, SKU_ID = n.SKU_ID }))
            {
                decimal skuUdf9 = 0;
                // The LPNs new to this call are collected; if every LPN was already counted, the
                // group's rows are left unchanged.
                var lpns = group.Where(n => !processLpns.Contains(n.LPN_ID)).Select(n => n.LPN_ID).Distinct().ToList();
                if (lpns.Any())
                {
                    processLpns.AddRange(lpns);
                    var his = group.First();
                    var skuUdf = cacheOwnerInfo.GetSkuUdf(group.Key.OWNER_ID, group.Key.SKU_ID);
                    if (skuUdf != null)
                    {
                        // A missing udf record or an unparsable SKU_UDF9 leaves the rate at 0,
                        // which yields "0".
                        decimal.TryParse(skuUdf.SKU_UDF9,out skuUdf9);
                    }
                    // Example: 3 new LPNs at rate 1.5 give "4.5". Unlike the other pass, no fixed
                    // six-decimal format is applied.
                    his.INV_UDF5 = (lpns.Count * skuUdf9).ToString();
                }
            }
        }

        /// <summary>
        /// OWNER_ID is added to the shared field list itself, not to a copy, so it stays in
        /// InvSnapshotSummaryFields for later calls and summaries never merge owners. One summary
        /// row is produced per distinct combination of those fields.
        /// </summary>
        private List<inventory_history> SummaryInventoryHistoryList(List<inventory_history> invHisList)
        {
            var result = new List<inventory_history>();
            //强制按owner分
            if (!this.InvSnapshotSummaryFields.Contains(nameof(inventory_history.OWNER_ID)))
            {
                this.InvSnapshotSummaryFields.Add(nameof(inventory_history.OWNER_ID));
            }

            foreach (var item in invHisList.DynamicGroupBy<inventory_history>(this.InvSnapshotSummaryFields))
            {
                result.Add(this.GetSummaryInventoryHistory(item));
            }
            return result;
        }

        /// <summary>
        /// Each group yields a new row: the longest INV_DAYS, the shortest FREE_STORAGE_DAYS, a
        /// fresh 32-hex-digit GUID and today's date.
        /// </summary>
        private inventory_history GetSummaryInventoryHistory(IEnumerable<inventory_history> invHisList)
        {
            var summaryInvHis = new inventory_history();
            summaryInvHis.INV_DAYS = invHisList.Max(x => x.INV_DAYS);
            summaryInvHis.FREE_STORAGE_DAYS = invHisList.Min(x => x.FREE_STORAGE_DAYS);
            summaryInvHis.GUID = Guid.NewGuid().ToString("N");
            summaryInvHis.INV_DAY = DateTime.Now.ToString("yyyy-MM-dd");
            summaryInvHis.INV_DAY_NEW = DateTime.Now;

            var type = typeof(inventory_history);
            foreach (var item in type.GetProperties())
            {
                // These properties are skipped so the max/min above survive and RECEIPT_LINE_ID
                // stays unset.
                if (item.Name == nameof(inventory_history.INV_DAYS) || item.Name == nameof(inventory_history.FREE_STORAGE_DAYS) || item.Name == nameof(inventory_history.RECEIPT_LINE_ID))
                {
                    continue;
                }
                // Grouping fields are equal across the group, so the first row's value stands for
                // all. Values set above, such as INV_DAY, are overwritten here if they are listed
                // as summary fields.
                if (this.InvSnapshotSummaryFields.Contains(item.Name))
                {
                    var value = item.GetValue(invHisList.First());
                    item.SetValue(summaryInvHis, value);
                }
                else
                {
                    // Every other nullable decimal is summed over the group; properties of any
                    // other type keep their default.
                    if (item.PropertyType == typeof(decimal?))
                    {
                        var sum = invHisList.Sum(item.Name.DynamicLambda<inventory_history, decimal>());
                        item.SetValue(summaryInvHis, sum);
                    }
                    else
                    {
                        continue;
                    }
                }
            }

            summaryInvHis.AutoFillModelData<inventory_history>(_unity, true, true, null);
            return summaryInvHis;
        }

        /// <summary>
        /// 比对SHIPPING_DETIAL_HISTORY的发货数量按指定条件得到库存明细
        /// </summary>
        /// <param name="ownerids"></param>
        /// <returns></returns>
        private IEnumerable<inv_lot_loc_lpn_case> GenerateCurrentDayInv(List<string> ownerids, IWmsWorkContext unity)
        {
            // Today's shipped records are paired one-to-one with the inventory rows found for
            // their shipping IDs. A null or non-positive SHIPPED_QTY drops the row, and a positive
            // one replaces INV_QTY. If nothing shipped today, an empty list is returned.
            IOutboundSql outboundSqlSv = SqlFactory.CreateInstance<IOutboundSql>(unity);
            IInventorySql inventorySv = SqlFactory.CreateInstance<IInventorySql>(unity);

            //将当日发货的减掉
            var outboundInv = outboundSqlSv.GetSameDayShipped(DateTime.Now.Date);
            if (outboundInv.Count <= 0)
            {
                return new List<inv_lot_loc_lpn_case>();
            }
            var outboundIDs = outboundInv.Select(n => n.SHIPPING_HISTORY_ID).ToList();
            var incomeInv = inventorySv.GetInventoryByShippingIds(outboundIDs);

            var minusInvLot = new List<inv_lot_loc_lpn_case>();
            foreach (var inv in incomeInv)
            {
                // First throws if an inventory row has no shipped record with the same LOC, LOT,
                // LPN_ID and CASE_ID.
                var minusLpn = outboundInv.First(n => n.LOC == inv.LOC && n.LOT == inv.LOT && n.LPN_ID == inv.LPN_ID && n.CASE_ID == inv.CASE_ID);
                if (minusLpn.SHIPPED_QTY == null)
                {
                    minusInvLot.Add(inv);
                }
                else if (minusLpn.SHIPPED_QTY > 0)
                {
                    inv.INV_QTY = minusLpn.SHIPPED_QTY ?? 0;
                }
                else
                {
                    minusInvLot.Add(inv);
                }
                // Removing the matched record lets a second row with the same key pair with the
                // next record. Example: records shipping 5 and then 3 give the first such row 5
                // and the second 3.
                outboundInv.Remove(minusLpn);
            }
            // Drops are applied only after the loop, because removing from incomeInv while
            // enumerating it would throw.
            if (minusInvLot.Count > 0)
            {
                foreach (var item in minusInvLot)
                {
                    incomeInv.Remove(item);
                }
            }
            // Only rows belonging to the requested owners are returned; an empty owner list gives
            // an empty result.
            return incomeInv.Where(n => ownerids.Contains(n.OWNER_ID)).ToList();
        }

        
        /// <summary>
        /// 验证是否有启用每日库存快照的货主
        /// </summary>
        /// <param name="ownerList"></param>
        private void CheckHasDailyInvOwner(List<owner> ownerList)
        {
            // A null or empty owner list is rejected with a business error.
            if (ownerList == null || !ownerList.Any())
            {
                throw new BusinessException(C.R("InvService_00001"));
            }
        }

        /// <summary>
        /// Each configured summary field must be a property name of inventory_history, and the
        /// match is case-sensitive. A null list passes without checks.
        /// </summary>
        private void CheckInvSnapshotSummaryField()
        {
            if (this.InvSnapshotSummaryFields != null)
            {
                var propertyType = typeof(inventory_history);
                var propertyNameList = propertyType.GetProperties().Select(x => x.Name).ToList();
                if (this.InvSnapshotSummaryFields.Exists(x => !propertyNameList.Contains(x)))
                {
                    throw new BusinessException(C.R("InvService_00002"));
                }
            }
        }

        /// <summary>
        /// 删除当天都不计费的数据
        /// </summary>
        public void DeleteNoBillingInventoryHistory(List<inventory_history> delInvDayHis)
        {
            // Null or empty input returns at once, with no logging and no commit.
            if (delInvDayHis == null || !delInvDayHis.Any())
            {
                return;
            }

            LogEx.LogInfo("执行删除当天库存快照开始时间:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            var sqlStrList = new List<(string Sql, object[] Guids)>();
            // At most 500 GUIDs go into each DELETE. Example: 1200 rows give batches of 500, 500
            // and 200, and exactly 1000 rows end when the third Take returns nothing. Exactly 500
            // rows take the else branch as one statement.
            if (delInvDayHis.Count > 500)
            {
                var index = 0;
                while (true)
                {
                    var list = delInvDayHis.Skip(index * 500).Take(500).ToList();
                    if (list.Count == 0)
                    {
                        break;
                    }
                    var guids1 = list.Select(s => (object)s.GUID).ToArray();
                    // Only {0}, {1}, … placeholders go into the SQL text; ExecuteSqlRaw binds the
                    // GUIDs as parameters.
                    var sqlStr1 = string.Format("DELETE FROM INVENTORY_HISTORY WHERE GUID IN({0}) ", string.Join(",", guids1.Select((g, i) => "{" + i + "}")));
                    sqlStrList.Add((sqlStr1, guids1));

                    if (list.Count < 500)
                    {
                        break;
                    }
                    else
                    {
                        index++;
                    }
                }
            }
            else
            {
                var guids2 = delInvDayHis.Select(s => (object)s.GUID).ToArray();
                var sqlStr2 = string.Format("DELETE FROM INVENTORY_HISTORY WHERE GUID IN({0}) ", string.Join(",", guids2.Select((g, i) => "{" + i + "}")));
                sqlStrList.Add((sqlStr2, guids2));
            }

            sqlStrList.ForEach(sql =>
            {
                // Every batch is executed first, then a single commit follows.
                this._unitofWork.DataContext.Database.ExecuteSqlRaw(sql.Sql, sql.Guids);
            });

            _unitofWork.Commit(true);
            LogEx.LogInfo("执行删除当天库存快照结束时间:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        /// <summary>
        /// 检查指定的LPN号是否已经不在库存中使用了
        /// </summary>
        /// <param name="lpnId"></param>
        public void CheckInvenoryLpnUnused(string lpnId)
        {
            // A blank LPN is rejected before any query runs.
            if (string.IsNullOrEmpty(lpnId.GetRealString()))
            {
                throw new BusinessException(C.FormatStr(C.R("InvService_00003"), "LPN_ID"));
            }
            // Only rows with positive INV_QTY count, so an LPN with no stock on hand is rejected.
            var invList = _repo.GetByQuery<inv_lot_loc_lpn_case>(n => n.LPN_ID == lpnId && n.INV_QTY > 0);
            if (invList.Count == 0)
            {
                throw new BusinessException(C.FormatStr(C.R("InvService_00004"), "LPN_ID", lpnId));
            }
            // With unique locations on, all of the LPN's stock must sit in one location, and the
            // error lists the locations found.
            if (Options.IsLocUnique)
            {
                var locs = invList.Select(n => n.LOC).Distinct().ToArray();
                if (locs.Length > 1)
                {
                    throw new BusinessException(string.Format(C.R("InvService_00005"), "LPN_ID", lpnId, locs.Plain()));
                }
            }
            // Any positive allocated, picked, held or putaway quantity marks the LPN as still in
            // use.
            if (invList.Any(n => n.ALLOCATED_QTY > 0))
            {
                throw new BusinessException(string.Format(C.R("InvService_00006"), "LPN_ID", lpnId));
            }
            if (invList.Any(n => n.PICKED_QTY > 0))
            {
                throw new BusinessException(string.Format(C.R("InvService_00007"), "LPN_ID", lpnId));
            }
            if (invList.Any(n => n.HOLD_QTY > 0))
            {
                throw new BusinessException(string.Format(C.R("InvService_00008"), "LPN_ID", lpnId));
            }
            if (invList.Any(n => n.PUTAWAY_QTY > 0))
            {
                throw new BusinessException(string.Format(C.R("InvService_00009"), "LPN_ID", lpnId));
            }

            // With unique locations, open replenishments and stockups are searched by location,
            // and the first row's LOC is the only location after the earlier check. Without it,
            // they are searched by LPN.
            if (Options.IsLocUnique)
            {
                string loc = invList.First().LOC;

                // Any replenishment whose status is neither "40" nor "150" blocks the check.
                if (_repo.GetQueryableByQuery<replenishment>(n => n.FROM_LOC == loc && (n.REPLENISHMENT_STATUS_SC != "40" && n.REPLENISHMENT_STATUS_SC != "150")).Any())
                {
                    throw new BusinessException(string.Format(C.R("InvService_00010"), "LOC", loc));

                }
                // A stockup detail in StockingUp or Unfinished status blocks the check.
                if (_repo.GetQueryableByQuery<shipping_stockup_detail>(n => n.LOC == loc && (n.STOCKUP_STATUS_SC == (int)EnumShippingOrder.StockupStatus.StockingUp || n.STOCKUP_STATUS_SC == (int)EnumShippingOrder.StockupStatus.Unfinished)).Any())
                {
                    throw new BusinessException(string.Format(C.R("InvService_00011"), "LOC", loc));
                }
            }
            else
            {
                if (_repo.GetQueryableByQuery<replenishment>(n => n.FROM_LPN_ID == lpnId && (n.REPLENISHMENT_STATUS_SC != "40" && n.REPLENISHMENT_STATUS_SC != "150")).Any())
                {

                    throw new BusinessException(string.Format(C.R("InvService_00010"), "LPN_ID", lpnId));

                }
                if (_repo.GetQueryableByQuery<shipping_stockup_detail>(n => n.LPN_ID == lpnId && (n.STOCKUP_STATUS_SC == (int)EnumShippingOrder.StockupStatus.StockingUp || n.STOCKUP_STATUS_SC == (int)EnumShippingOrder.StockupStatus.Unfinished)).Any())
                {
                    throw new BusinessException(string.Format(C.R("InvService_00011"), "LPN_ID", lpnId));
                }

            }
        }

        /// <summary>
        /// The given object replaces the stored options.
        /// </summary>
        public void SetOptions(InvOptions options)
        {
            this.options = options;
        }

        /// <summary>
        /// Returns the single page described by searchParameters, materialized as a list.
        /// </summary>
        public List<inventory_history> SearchInventoryHistory(SearchParameters searchParameters)
        {
            return _repo.GetByPage<inventory_history>(searchParameters).ToList();
        }
    }
}
