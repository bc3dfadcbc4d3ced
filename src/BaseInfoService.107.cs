/*
 * Builds daily inventory-history snapshots and the day's shipped-inventory rows that feed them.
 * BuildInvHis turns each inventory row into an inventory_history record by copying lot attributes,
 * lot weights and volume, pack-based LPN and case counts, SKU name and free storage days. It then
 * refreshes the quantity columns from the live database row and inserts the whole batch in one
 * transaction. The outcome is returned as a list of SyncResult. GenerateCurrentDayInv supplies
 * rows for stock shipped today, with INV_QTY replaced by the shipped quantity and the rows limited
 * to the given owners. GetPackQty is the shared lookup for a pack level's unit quantity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.ExecuteSql;
using SCM.WMS7.DTO.Others;
using Newtonsoft.Json;
using System.Net.Http;
using Quantum.FrameWork.Resources;
using SCM.WMS7.Service.LogicService;
using SCM.WMS7.Service.LogicService.UtilityHelper;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWork.WebUI.Extensions;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using System.Data;
using MySql.Data.MySqlClient;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.CommonModels;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.Windows.Utility.Common;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Returns the PACK_QTY of the first detail at the given level, or zero when the list is
        /// null or empty, no level matches, or the quantity is null. Callers treat zero as "cannot
        /// divide".
        /// </summary>
        private decimal GetPackQty(List<pack_detail> packDetails, string packLevel)
        {
            if (packDetails == null || packDetails.Count == 0) {
                return decimal.Zero;
            }
            var model =  packDetails.FirstOrDefault(m => m.PACK_LEVEL == packLevel);
            if (model != null) {
                return model.PACK_QTY ?? decimal.Zero;
            }
            return decimal.Zero;
        }

        private List<SyncResult> BuildInvHis(int Idx, List<inv_lot_loc_lpn_case> invList,
            DateTime execDate, List<lot_attribute> lotattrList, List<inv_lot> invLotList,
            List<sku> skuList, List<sku_rule> skuRuleList, List<pack_detail> packList, DTO_LOGIN_USER_INFO loginUser,
            string userssid, WHConfigQueryDTO wh)
        {
            var seq = 1;
            // Sets the logical login user first, so code called later in this batch runs under
            // that user and session.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            var retList = new List<SyncResult>();
            LogEx.LogInfo(string.Format(C.R("MessageService_000035"), Idx, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
            // Each batch gets its own child container and unit of work, which the using block
            // disposes once the batch is finished.
            using (var childUnity = UnityTool.GetCreateChildContainer(ref wh))
            {
                var _unity = childUnity.WorkContext as IWmsWorkContext;
                decimal packQty;
                decimal casePackQty;
                var dataContext = _unity.Resolve<UnitOfWork<scmwmsContext>>();
                // The explicit transaction wraps the unit-of-work save below, so a failure leaves
                // none of this batch's history rows behind.
                var dbtran = dataContext.DataContext.Database.BeginTransaction();
                try
                {
                    var invHisList = new List<inventory_history>();
                    foreach (var item in invList)
                    {
                        packQty = 0m;
                        casePackQty = 0m;
                        var invHisModel = new inventory_history();
                        invHisModel = CommonMethod.MapData(item, invHisModel);
                        // The batch index is prefixed to a 32-character hex GUID, e.g. batch 3
                        // gives "3" followed by the hex digits.
                        invHisModel.GUID = string.Format("{0}{1}", Idx, Guid.NewGuid().ToString("N"));
                        invHisModel.INV_DAY = execDate.ToString("yyyy-MM-dd");
                        //拷贝批次属性
                        var lotattr = lotattrList.FirstOrDefault(f => f.LOT == item.LOT);
                        if (lotattr != null) {
                            invHisModel = CommonMethod.MapData(lotattr, invHisModel);
                            if (lotattr.RECEIPT_DATE != null) {
                                // Both sides are cut to date only, so time of day is ignored. A
                                // receipt three calendar days ago gives 3, whatever the hours.
                                var sd = Convert.ToDateTime(DateTime.Now.ToShortDateString());
                                var sd2 = Convert.ToDateTime(lotattr.RECEIPT_DATE.Value.ToShortDateString());
                                invHisModel.INV_DAYS = Convert.ToDecimal(sd.Subtract(sd2).TotalDays);
                            }
                            // A same-day receipt yields 0, and that is replaced by seq, which is 1
                            // here. INV_DAYS stays null when there is no lot attribute.
                            if (invHisModel.INV_DAYS == null || invHisModel.INV_DAYS == 0) {
                                invHisModel.INV_DAYS = seq;
                            }
                        }
                        var inv = invLotList.FirstOrDefault(q => q.LOT == item.LOT);
                        if (inv != null) {
                            if (inv.NET_WGT != null) {
                                // Totals are per-unit lot values times INV_QTY; a null per-unit
                                // value leaves the mapped total unchanged.
                                invHisModel.TOTAL_NET_WEIGHT =  inv.NET_WGT * invHisModel.INV_QTY;
                            }
                            if (inv.GROSS_WGT != null) {
                                invHisModel.TOTAL_GROSS_WEIGHT = inv.GROSS_WGT * invHisModel.INV_QTY;
                            }
                            if (inv.VOLUME != null) {
                                invHisModel.TOTAL_VOLUME = inv.VOLUME * invHisModel.INV_QTY;
                            }
                        }
                        //拷贝sku信息
                        var skuModel = skuList.FirstOrDefault(f => f.OWNER_ID == item.SKU_OWNER_ID && f.SKU_ID == item.SKU_ID);
                        if (skuModel != null)
                        {
                            // Pack levels "4" and "3" feed LPN_QTY and CASE_QTY. With INV_QTY 25
                            // and a level-4 quantity of 10, LPN_QTY is 2.5. A missing level gives
                            // 0 instead of a division by zero.
                            var currPackLst = packList.Where(p => p.PACK_ID == skuModel.PACK_ID).ToList();
                            packQty =  GetPackQty(currPackLst, "4");
                            casePackQty = GetPackQty(currPackLst, "3");
                            invHisModel.LPN_QTY = packQty == 0 ? 0 : decimal.Round(invHisModel.INV_QTY.GetValueOrDefault() / packQty, 2);
                            invHisModel.CASE_QTY = casePackQty == 0 ? 0 : decimal.Round(invHisModel.INV_QTY.GetValueOrDefault() / casePackQty, 2);
                        
                            // A SKU name already carried over from the inventory or lot data is
                            // kept; the SKU master only fills a blank one.
                            if (string.IsNullOrEmpty(invHisModel.SKU_NAME)) {
                                invHisModel.SKU_NAME = skuModel.SKU_NAME;
                            }
                        }
                        else {
                            invHisModel.LPN_QTY = 0;
                            invHisModel.CASE_QTY = 0;
                        }

                        // 自由存储天数
                        var skuRuleModel = skuRuleList.FirstOrDefault(f => f.OWNER_ID == item.SKU_OWNER_ID && f.SKU_ID == item.SKU_ID);
                        // Defaults to 0, so a SKU without a rule or without a value still stores a
                        // number.
                        invHisModel.FREE_STORAGE_DAYS = 0;
                        if (skuRuleModel != null && skuRuleModel.FREE_STORAGE_DAYS != null) {
                            invHisModel.FREE_STORAGE_DAYS = skuRuleModel.FREE_STORAGE_DAYS;
                        }

                        invHisModel.STORAGE_GEN_MODE = StorageGenMode.DailyInv;

                        CommonMethod.ConvertNULL(invHisModel, true);
                        this.AutoFillModelData(invHisModel);
                        invHisList.Add(invHisModel);
                    }
                    // With no input rows nothing is written and no result is added, so the caller
                    // gets an empty list. The transaction is disposed uncommitted.
                    if (invHisList.Any())
                    {
                        foreach (var item in invHisList)
                        {
                            // Re-reads the matching location/lot/LPN/case row untracked from the
                            // database. The quantities are taken as they stand when the batch is
                            // saved, not from the passed-in list.
                            var invLocLpnCase = dataContext.DataContext.inv_lot_loc_lpn_case.AsNoTracking().Where(p => p.LOC == item.LOC && p.LOT == item.LOT && p.LPN_ID == item.LPN_ID && item.CASE_ID == p.CASE_ID).FirstOrDefault();
                            item.ALLOCATED_QTY = invLocLpnCase == null ? 0 : invLocLpnCase.ALLOCATED_QTY;
                            item.HOLD_QTY =  invLocLpnCase == null ? 0 : invLocLpnCase.HOLD_QTY;
                            item.PICKED_QTY = invLocLpnCase == null ? 0 : invLocLpnCase.PICKED_QTY;
                            item.PUTAWAY_QTY = invLocLpnCase?.PUTAWAY_QTY ?? 0;
                            // For example, 100 on hand minus 30 allocated, 10 picked, 0 putaway, 5
                            // taken up and 0 on hold gives 55. Any negative result is clamped to
                            // 0.
                            item.AVAILABLE_QTY = item.INV_QTY
                                - item.ALLOCATED_QTY - item.PICKED_QTY - item.PUTAWAY_QTY
                                - (invLocLpnCase == null ? 0 : invLocLpnCase.TAKEUP_QTY) - item.HOLD_QTY;
                            if (item.AVAILABLE_QTY < 0)
                            {
                                item.AVAILABLE_QTY = 0;
                            }
                        }
                        dataContext.DataContext.inventory_history.AddRange(invHisList);
                        // Saves through the unit of work first, then commits the outer
                        // transaction. Both steps are needed for the rows to persist.
                        dataContext.Commit();

                        dbtran.Commit();
                        LogEx.LogInfo(string.Format(C.R("MessageService_000036"), Idx, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), invHisList.Count));
                        retList.Add(new SyncResult()
                        {
                            IS_OK = SCM.WMS7.DTO.Enum.SystemYorN.Y,
                            DATA = invHisList.Count
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Resets pending changes and rolls back. A failure here is only logged, so the
                    // original error is still the one reported.
                    try
                    {
                        dataContext.Reset();
                        dbtran.Rollback();
                    }
                    catch (Exception rex)
                    {
                        LogEx.LogDebug(rex.Message);
                    }
                    // A failed batch reports the input row count, not the number of records built.
                    retList.Add(new SyncResult()
                    {
                        IS_OK = SCM.WMS7.DTO.Enum.SystemYorN.N,
                        ERROR_MSG = string.Format(C.R("MessageService_000037"), Idx, ex.Message),
                        DATA = invList.Count
                    });
                }
                finally
                {
                    dbtran.Dispose();
                }
            }
            return retList;
        }

        /// <summary>
        /// Returns an empty list when nothing shipped today, and also when ownerids is empty.
        /// </summary>
        private IEnumerable<inv_lot_loc_lpn_case> GenerateCurrentDayInv(List<string> ownerids, IWmsWorkContext unity)
        {
            var sqlOut = SqlFactory.CreateInstance<IOutboundSql>(unity);
            var sqlInv = SqlFactory.CreateInstance<IInventorySql>(unity);

            //查询当前日期的出货数据
            var sameDayShippedData = sqlOut.GetSameDayShipped(DateTime.Now.Date);
            //存在出货回单数据
            if (sameDayShippedData.Count > 0)
            {
                //按出货回单批次查询库存
                var shippingIds = sameDayShippedData.Select(n => n.SHIPPING_HISTORY_ID).ToList();
                // Inventory is looked up only for today's shipping-history ids; each row is then
                // matched back to its shipment by location, lot, LPN and case.
                var invList = sqlInv.GetInventoryByShippingIds(shippingIds);

                //存储需移除的库存
                var invLst = new List<inv_lot_loc_lpn_case>();
                foreach (var inv in invList)
                {
                    var shippedData = sameDayShippedData.First(n => n.LOC == inv.LOC && n.LOT == inv.LOT && n.LPN_ID == inv.LPN_ID && n.CASE_ID == inv.CASE_ID);
                    if (shippedData.SHIPPED_QTY.HasValue && shippedData.SHIPPED_QTY.Value > 0)
                    {
                        // The row's stock quantity is replaced with the quantity shipped today, so
                        // the history records that amount.
                        inv.INV_QTY = shippedData.SHIPPED_QTY ?? 0;
                    }
                    else
                    {
                        // Rows with a null or non-positive shipped quantity are collected and
                        // removed after the loop, because removing them while enumerating invList
                        // would break the foreach.
                        invLst.Add(inv);
                    }
                }

                if (invLst.Count > 0)
                {
                    foreach (var inv in invLst)
                    {
                        invList.Remove(inv);
                    }
                }
                // The owner filter is applied last, to the already adjusted rows.
                return invList.Where(n => ownerids.Contains(n.OWNER_ID)).ToList();
            }

            return new List<inv_lot_loc_lpn_case>();
        }
    }
}
