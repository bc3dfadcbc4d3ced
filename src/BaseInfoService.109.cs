/*
 * Rebuilds the outbound inventory-history rows for one shipping order and offers two thin entry
 * points into wave stock-up and shipping-order recalculation. MessageInsetInvHis loads the order's
 * pick details and copies each one into an inventory_history row. Each row is filled from lot
 * attributes, lot weights, pack sizes, SKU rules and the trade partner, then adjusted by any
 * per-owner data-default settings. A second pass subtracts the current stock quantities at each
 * row's location to set its available quantity, and all rows are saved in one transaction. Every
 * method first resolves the container built for the given warehouse and does its work through
 * services resolved from it.
 */
using Dapper;
using SCM.Contract.Configration;
using SCM.Contract.Common;
using SCM.Contract.ConvertValue;
using SCM.Contract.Log.DTO.Common;
using Autofac;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.DTO.Resource;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Common.Gartatec;
using SCM.WMS7.DTO.QueryDTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.PDABLL.Common;
using SCM.WMS7.Service.ServiceImpl.AbnormalProcess;
using SCM.WMS7.Service.ServiceImpl.ShippingOrderProcess;
using SCM.WMS7.Service.ServiceImpl.Inventory;
using SCM.WMS7.Service.ServiceImpl.ShippingOrderProcess.PickPlan;
using Quantum.Applications;
using Quantum.ApplicationServices.Mvc;
using Quantum.CollectionExtension;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.WebApp.Application.WebClient;
using Quantum.Framework.WebApp.Filter.Exception;
using Quantum.Framework.Extend;
using Quantum.Framework.WebApp;
using Quantum.Framework.WebApp.WorkContext;
using Quantum.Framework.WebApp.WorkContext.Impl;
using Quantum.Framework.Web.Core.Security;
using Quantum.Utility;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.ServiceImpl.DataDefault;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using SCM.WMS7.Service.QueryDTO;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.ServiceImpl.ShippingOrderProcess.StockUp;
using SCM.WMS7.Service.Adapters;
using SCM.WMS7.Service.ServiceImpl.Receipt;
using System.Data;
using System.IdentityModel.Tokens.Jwt;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework.Core;
using Microsoft.AspNetCore.Http;
using SCM.Contract.Message.DTO.InExternal;
using SCM.WMS7.DTO.Push.MessagePush;
using static SCM.WMS7.Service.Common.GenerateKeyStore;
using static Dapper.SqlMapper;
using System.Collections.Concurrent;
using SCM.Contract.RoleManage.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.ServiceImpl.AdHoc;
namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础一期的服务实现
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
    


        /// <summary>
        /// Returns an empty string on success, or the exception message after rolling back. The
        /// order, its owner and at least one pick detail must exist, and the owner's
        /// STORAGE_GEN_MODE must be Outbound; otherwise a BusinessException is thrown and caught,
        /// and its message is returned.
        /// </summary>
        public string MessageInsetInvHis(string shippingorderid, string whid)
        {
            // Fallback for INV_DAYS when the computed stock age is 0, so stock shipped on its
            // receipt day still counts as one day.
            int value = 1;
            var unitProvider = Tools.UnityTool.GetUnityContainer(whid);
            CrudRepository<owner> ownerProvider =unitProvider.Resolve<CrudRepository<owner>>();
            CrudRepository<inv_lot> lotProvider = unitProvider.Resolve<CrudRepository<inv_lot>>();
            CrudRepository<shipping_order> soProvider = unitProvider.Resolve<CrudRepository<shipping_order>>();
            CrudRepository<shipping_trade_partner> tradeProvider =unitProvider.Resolve<CrudRepository<shipping_trade_partner>>();
            CrudRepository<shipping_pick_detail> pickProvider = unitProvider.Resolve<CrudRepository<shipping_pick_detail>>();
            CrudRepository<sku> skuProvider = unitProvider.Resolve<CrudRepository<sku>>();
            CrudRepository<sku_rule> skurProvider = unitProvider.Resolve<CrudRepository<sku_rule>>();
            CrudRepository<lot_attribute> lotAttProvider =unitProvider.Resolve<CrudRepository<lot_attribute>>();
            CrudRepository<inventory_history> invHistoryProvider = unitProvider.Resolve<CrudRepository<inventory_history>>();
            UnitOfWork<scmwmsContext> uwCrudService = unitProvider.Resolve<UnitOfWork<scmwmsContext>>();
            CrudRepository<pack_detail> packProvider = unitProvider.Resolve<CrudRepository<pack_detail>>();
            DataDefaultRuleInventoryHistoryProcessor processor = unitProvider.Resolve<DataDefaultRuleInventoryHistoryProcessor>();
            CacheOwnerInfo ownerInfoCache = unitProvider.Resolve<CacheOwnerInfo>();
            // Only pack levels 3 and 4 are loaded: level 4 sets LPN_QTY and level 3 sets CASE_QTY.
            List<string> packLevel = new List<string>
            {
                "3",
                "4"
            };
            // Declared outside the loop but reset for every pick detail that has a matching SKU,
            // so no value carries over from the previous row.
            decimal packQty04 = 0;
            decimal packQty03 = 0;
            // Rows are added explicitly with AddRange below, so turning off automatic change
            // detection does not drop them.
            uwCrudService.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            // The transaction is opened on the same DataContext that is passed to the delete
            // helper, and the catch block rolls it back on any failure.
            var tran = uwCrudService.DataContext.Database.BeginTransaction();
            try
            {
                var shippingOrderModel = soProvider.GetByID(shippingorderid);
                if (shippingOrderModel == null)
                {
                    throw new BusinessException(string.Format(C.R("MessageService_000038"), shippingorderid));
                }
                // The trade partner may be missing; customer and carrier then become empty strings
                // further down.
                var tradeModel = tradeProvider.GetByID(shippingorderid);

                var ownerModel = ownerProvider.GetByID(shippingOrderModel.OWNER_ID);
                if (ownerModel == null)
                {
                    throw new BusinessException(string.Format(C.R("MessageService_000039"), shippingOrderModel.OWNER_ID, whid));
                }
                if (!ownerModel.STORAGE_GEN_MODE.Equals(StorageGenMode.Outbound))
                {
                    throw new BusinessException(string.Format(C.R("MessageService_000040"), shippingOrderModel.OWNER_ID));
                }
                List<shipping_pick_detail> pickInfos = pickProvider.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingorderid).ToList();
                if (pickInfos.Count == 0)
                {
                    throw new BusinessException(string.Format(C.R("MessageService_000041"), shippingorderid));
                }

                List<string> skuids = pickInfos.Select(s => s.SKU_ID).Distinct().ToList();
                // SKUs and rules are filtered by the order's SKU_OWNER_ID, but the loop matches
                // them on each pick's SKU_OWNER_ID, so a pick with a different owner finds no SKU
                // and gets zero LPN and case counts.
                List<sku> skus = skuProvider.GetByQuery(q => q.OWNER_ID == shippingOrderModel.SKU_OWNER_ID && skuids.Contains(q.SKU_ID)).ToList();
                List<sku_rule> rules = skurProvider.GetByQuery(q => q.OWNER_ID == shippingOrderModel.SKU_OWNER_ID && skuids.Contains(q.SKU_ID)).ToList();
                List<string> lotids = pickInfos.Select(s => s.LOT).Distinct().ToList();
                // Lots and lot attributes are looked up by lot id alone, with no owner filter.
                List<inv_lot> lots = lotProvider.GetByQuery(q => lotids.Contains(q.LOT));
                List<lot_attribute> lotAttrs = lotAttProvider.GetByQuery(q => lotids.Contains(q.LOT)).ToList();
                List<string> packIDList = skus.Select(p => p.PACK_ID).Distinct().ToList();

                var pkdtls = packProvider.GetByQuery(p => packIDList.Contains(p.PACK_ID) && packLevel.Contains(p.PACK_LEVEL));
                // Captured once so every row of this order gets the same INV_DAY.
                DateTime now = DateTime.Now;
                // Deletes this order's existing history first, so a repeated call replaces its
                // rows instead of adding a second set.
                CommonMethod.ExecuteDeleteSqlCommand(uwCrudService, "INVENTORY_HISTORY", "SHIPPING_ORDER_ID", shippingorderid);
                List<inventory_history> invHistory = new List<inventory_history>();
                foreach (var item in pickInfos)
                {
                    #region 同步数据至库存历史
                    inventory_history inventoryHistory = new inventory_history();
                    // Pick fields are copied first. Location, case and LPN are then overwritten
                    // with the pick's TO_ values, and INV_QTY is set to the shipped quantity.
                    inventoryHistory = CommonMethod.MapData(item, inventoryHistory);
                    inventoryHistory.GUID = Guid.NewGuid().ToString("N");
                    inventoryHistory.INV_DAY = now.ToString("yyyy-MM-dd");
                    inventoryHistory.LOC = item.TO_LOC;
                    inventoryHistory.CASE_ID = item.TO_CASE_ID;
                    inventoryHistory.LPN_ID = item.TO_LPN_ID;
                    inventoryHistory.INV_QTY = item.SHIPPED_QTY;
                    var lotAttrModel = lotAttrs.FirstOrDefault(f => f.LOT == item.LOT);
                    if (lotAttrModel != null)
                    {
                        // Lot attribute fields are copied over the row, so they take precedence
                        // over same-named values taken from the pick.
                        inventoryHistory = CommonMethod.MapData(lotAttrModel, inventoryHistory);
                        if (lotAttrModel.RECEIPT_DATE != null)
                        {
                            // Both dates are cut to the calendar day, so time of day does not
                            // count. For example, a receipt at 23:00 on day 1 and a shipment at
                            // 01:00 on day 3 give 2 days. A missing ACTUAL_SHIP_DATE falls back to
                            // the current time.
                            DateTime endTime = Convert.ToDateTime(Convert.ToDateTime(shippingOrderModel.ACTUAL_SHIP_DATE ?? DateTime.Now).ToShortDateString());
                            DateTime beginTime = Convert.ToDateTime(Convert.ToDateTime(lotAttrModel.RECEIPT_DATE).ToShortDateString());
                            inventoryHistory.INV_DAYS = Convert.ToDecimal(endTime.Subtract(beginTime).TotalDays);
                        }
                        // A zero age, as with a same-day shipment, is raised to 1.
                        if (inventoryHistory.INV_DAYS == 0)
                        {
                            inventoryHistory.INV_DAYS = value;
                        }
                    }
                    var lotsModel = lots.FirstOrDefault(q => q.LOT == item.LOT);
                    if (lotsModel != null)
                    {
                        // Each total is the per-unit lot value times INV_QTY. For example, a
                        // NET_WGT of 2.5 with 4 shipped gives 10. A null INV_QTY makes the total
                        // null.
                        if (lotsModel.NET_WGT != null)
                        {
                            inventoryHistory.TOTAL_NET_WEIGHT = lotsModel.NET_WGT * inventoryHistory.INV_QTY;
                        }
                        if (lotsModel.GROSS_WGT != null)
                        {
                            inventoryHistory.TOTAL_GROSS_WEIGHT = lotsModel.GROSS_WGT * inventoryHistory.INV_QTY;
                        }

                        if (lotsModel.VOLUME != null)
                        {
                            inventoryHistory.TOTAL_VOLUME = lotsModel.VOLUME * inventoryHistory.INV_QTY;
                        }
                    }


                    var skuModel = skus.FirstOrDefault(f => f.OWNER_ID == item.SKU_OWNER_ID && f.SKU_ID == item.SKU_ID);
                    if (skuModel != null)
                    {
                        var packDetailList = pkdtls.Where(p => p.PACK_ID == skuModel.PACK_ID);
                        packQty04 = 0;
                        packQty03 = 0;
                        // GetPackQty supplies the unit count for pack levels 4 and 3. A result of
                        // 0 makes the matching count 0 below instead of dividing by zero.
                        packQty04 = GetPackQty(packDetailList.ToList(), "4");
                        packQty03 =GetPackQty(packDetailList.ToList(), "3");
                        //获取箱规
                        inventoryHistory.LPN_QTY = (packQty04 == 0) ? 0 : Math.Round(inventoryHistory.INV_QTY.GetValueOrDefault() / packQty04,2);
                        // Each count is the shipped quantity divided by the pack size, rounded to
                        // 2 places. For example, 25 shipped with a level-3 size of 12 gives
                        // CASE_QTY 2.08.
                        inventoryHistory.CASE_QTY = (packQty03 == 0) ? 0 : Math.Round(inventoryHistory.INV_QTY.GetValueOrDefault() / packQty03,2);
                        //插入SKU名称
                        if (string.IsNullOrEmpty(inventoryHistory.SKU_NAME))
                        {
                            // The SKU name is filled only when the copied data left it empty.
                            inventoryHistory.SKU_NAME = skuModel.SKU_NAME;
                        }
                    }
                    else
                    {
                        // With no matching SKU, both counts are set to 0.
                        inventoryHistory.LPN_QTY =0;
                        inventoryHistory.CASE_QTY =0;
                    }
                    //SKU条件
                    var skurule = rules.FirstOrDefault(f => f.OWNER_ID == item.SKU_OWNER_ID && f.SKU_ID == item.SKU_ID);
                    // Defaults to 0 and takes the rule's value only when a rule exists and its
                    // value is not null.
                    inventoryHistory.FREE_STORAGE_DAYS = 0;
                    if (skurule != null)
                    {
                        if (skurule.FREE_STORAGE_DAYS != null)
                        {
                            inventoryHistory.FREE_STORAGE_DAYS = skurule.FREE_STORAGE_DAYS;
                        }
                    }
                    inventoryHistory.CUSTOMER_ID = tradeModel == null ? "" : tradeModel.CUSTOMER_ID;
                    inventoryHistory.CARRIER_ID = tradeModel == null ? "" : tradeModel.CARRIER_ID;
                    inventoryHistory.STORAGE_GEN_MODE = StorageGenMode.Outbound;
                    // INV_DAY was set in yyyy-MM-dd form above, so it normally parses and
                    // INV_DAY_NEW becomes that date. Otherwise INV_DAY_NEW falls back to the date
                    // part of CREATED_DATE.
                    if (!string.IsNullOrEmpty(inventoryHistory.INV_DAY))
                    {
                        if (DateTime.TryParse(inventoryHistory.INV_DAY, out DateTime date))
                        {
                            inventoryHistory.INV_DAY_NEW = Convert.ToDateTime(date.ToString("yyyy-MM-dd"));
                        }
                        else {
                            inventoryHistory.INV_DAY_NEW = Convert.ToDateTime(inventoryHistory.CREATED_DATE.Value.ToString("yyyy-MM-dd"));
                        }
                    }
                    // The processor is re-initialised for each row's owner. When that owner has
                    // settings, the row and the SKU data built from the cached SKU, rule, UDF and
                    // alias are set before SetDataDefault is applied to the row.
                    processor.Init(inventoryHistory.OWNER_ID, null);
                    if (processor.HasSetting)
                    {
                        processor.SetInventoryData(inventoryHistory);
                        processor.SetSkuData(SCM.WMS7.DTO.AutoMapper.BuilderDTO<WMS7.DTO.Edit.SkuEditDTO>(ownerInfoCache.GetSku(item.SKU_OWNER_ID, item.SKU_ID), ownerInfoCache.GetSkuRule(item.SKU_OWNER_ID, item.SKU_ID), ownerInfoCache.GetSkuUdf(item.SKU_OWNER_ID, item.SKU_ID), ownerInfoCache.GetSkuAlias(item.SKU_OWNER_ID,item.SKU_ID)));
                        processor.SetDataDefault(inventoryHistory);
                    }
                   
                    CommonMethod.ConvertNULL(inventoryHistory);
                    AutoFillModelData(inventoryHistory);
                    invHistory.Add(inventoryHistory);
                    #endregion
                }
                
                // The second pass reads the current stock row at each history row's LOC, LOT,
                // LPN_ID and CASE_ID without tracking it. When no stock row is found, every
                // subtracted quantity is taken as 0.
                foreach (var item in invHistory)
                {
                    var currInv = uwCrudService.DataContext.inv_lot_loc_lpn_case.AsNoTracking().Where(p => p.LOC == item.LOC && p.LOT == item.LOT && p.LPN_ID == item.LPN_ID && item.CASE_ID == p.CASE_ID).FirstOrDefault();

                    item.ALLOCATED_QTY = currInv?.ALLOCATED_QTY ?? decimal.Zero;
                    item.HOLD_QTY = currInv?.HOLD_QTY ?? decimal.Zero;
                    item.PICKED_QTY = currInv?.PICKED_QTY ?? decimal.Zero;
                    item.PUTAWAY_QTY = currInv?.PUTAWAY_QTY ?? decimal.Zero;
                    // Available is INV_QTY minus allocated, picked, putaway, take-up and hold,
                    // floored at 0. For example, 10 − 3 − 4 − 0 − 2 − 2 = −1, which becomes 0.
                    item.AVAILABLE_QTY = item.INV_QTY - item.ALLOCATED_QTY - item.PICKED_QTY - item.PUTAWAY_QTY - (currInv == null ? 0 : currInv.TAKEUP_QTY) - item.HOLD_QTY;
                    if (item.AVAILABLE_QTY < 0)
                    {
                        item.AVAILABLE_QTY = 0;
                    }
                }
                // Saves all rows in one batch, then commits the transaction, so the delete and the
                // inserts take effect together.
                uwCrudService.DataContext.inventory_history.AddRange(invHistory);
                uwCrudService.Commit(true);
                tran.Commit();
            }
            catch (Exception ex)
            {
                tran.Rollback();
                // Errors are returned as text, not rethrown, so callers must check for a non-empty
                // result.
                return ex.Message;
            }
            finally
            {
                // Runs on both the success and the failure path.
                tran.Dispose();
            }

            return string.Empty;
        }

        /// <summary>
        /// Finds the warehouse config whose WH_GID equals whid; the result is null if none matches.
        /// It then runs the automatic stock-up for a list holding just this wave.
        /// </summary>
        public void WaveAutoStockUpMsg(string waveId, string whid)
        {
            var container = UnityTool.GetUnityContainer(whid);
            WHConfigQueryDTO whConfig = CommonMethod.GetWhconfigs().Where(n => n.WH_GID == whid).FirstOrDefault();
            WaveStockupService ss = new WaveStockupService(container);
            ss.WaveAutoStockup(new List<string> { waveId }, whConfig);
        }

        public WebApiResult UpdateShippingOrderSatus(string shippingorderids, WHConfigQueryDTO wh)
        {
            // Passing null for steps runs every step.
            return UpdateShippingOrderSatus(shippingorderids, wh, null);
        }

        /// <summary>
        /// 重算出库单数量和状态(逗号分隔的出库单号); steps 为要执行的步骤, null 为全部
        /// </summary>
        public WebApiResult UpdateShippingOrderSatus(string shippingorderids, WHConfigQueryDTO wh, List<int> steps)
        {
            // The warehouse config is passed by ref, so the wh forwarded on the next line may be a
            // different object from the caller's.
            var container = UnityTool.GetUnityContainer(ref wh);
            var err = container.Resolve<SCM.WMS7.Service.Outbound.OutboundFunction>().UpdateShippingOrderSatus(shippingorderids, wh, steps, container);
            // A null or empty error gives EXEC_RESULT "Y"; any other text gives "N", with the text
            // in ERROR_MSG.
            return new WebApiResult { EXEC_RESULT = string.IsNullOrEmpty(err) ? "Y" : "N", ERROR_MSG = err };
        }
        
    }
}
