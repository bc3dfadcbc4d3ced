/*
 * Builds the pallet (LPN) details returned when a pallet is scanned for a SKU at a location, and
 * allocates and picks from that pallet when it does not exactly cover the open stock-up demand. It
 * loads stock-up details in status 10 or 20, their pick details, the owner's available inventory
 * at that location and the matching shipping orders. It then compares available stock with the
 * stock-up quantity minus the quantity already picked. An exact match with no other waybills gives
 * one FLAG 0 row. Otherwise the pallet is allocated under a no-wait lock, the work is possibly
 * handed to HalfLpnPick, and FLAG 1 rows are read back from the pick list view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common.ApplicationService;
using System.Data.Common;
using Dapper;
using AutoMapper;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Common.Ioc;
using SCM.WMS7.Model.Enum;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.Common.DataConvert;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Infrastructure;
using Quantum.FrameWorkCore.Common.Exceptions;
using SCM.WMS7.DTO.ConvertHelper;
using System.Threading;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.Service.Common.SqlHelper;
using Quantum.Framework;
using SCM.Contract.RoleManage;
using SCM.Contract.RoleManage.DTO;
using Quantum.FrameWorkCore.Common.DBFenLib;
using SCM.WMS7.Service.WavingCtrl;
using SCM.WMS7.Service.Integration;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.SkuManage;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : BaseService, IYLYNService, IAppService
    {
        public List<object> GetLpnInvInfo(string Lpn, string wayNo, string Sord, string trno, vinventory info, string CUSTOMER_ID)
        {
            // currentTime is only used to log elapsed seconds, so the start log always reports
            // close to zero.
            var currentTime = DateTime.Now;
            this.WmsLogInfo($"开始：{nameof(GetLpnInvInfo)}", "", (DateTime.Now - currentTime).TotalSeconds.ToString());
            var skuid = info.SKU_ID;
            var loc = info.LOC;
            var packid = info.PACK_ID;
            LogEx.LogInfo("查询相关数据");
            // Stock-up details are not filtered by customer here; the CUSTOMER_ID filter is
            // applied only when summing xckqL.
            var stockupDetails = _repo.GetByQuery<shipping_stockup_detail>(p => p.LOC == loc && p.SKU_ID == skuid && new int[] { 10, 20 }.Contains(p.STOCKUP_STATUS_SC), true, false);
            // ordersID is a deferred Distinct over the loaded details and is reused inside the
            // repository predicates below.
            var ordersID = stockupDetails.Select(d => d.SHIPPING_ORDER_ID).Distinct();
            var pickDetails = _repo.GetQueryableByQuery<shipping_pick_detail>(p => ordersID.Contains(p.SHIPPING_ORDER_ID) && p.LOC == loc && p.SKU_ID == skuid, false).ToList();
            var inventories = _repo.GetByQuery<vinventory>(p =>
                                               p.OWNER_ID == info.OWNER_ID
                                               && p.SKU_ID == skuid
                                               && p.LOC == loc
                                               && p.AVAILABLE_QTY > 0,
                                               true, true);
            var orders = _repo.GetByQuery<shipping_order>(p => ordersID.Contains(p.SHIPPING_ORDER_ID), true, false);
            LogEx.LogInfo("检查数据");


            // customId has one entry per order, with null where an order has no trade partner, and
            // is not made distinct, so its Count further down counts orders rather than customers.
            var customId = orders.Select(d => d.shipping_trade_partner?.CUSTOMER_ID);
            // Holds the waybill numbers of orders other than the scanned one; if there are any,
            // the FLAG 0 branch is ruled out.
            var lpnSoNo = orders.Where(d => d.WAYBILL_NO != wayNo).Select(d => d.WAYBILL_NO).Distinct();
            //计算出货量、出货卡控量、拣货量
            var xckqL = stockupDetails.FindAll(d => d.CUSTOMER_ID == CUSTOMER_ID).Sum(d => d.STOCKUP_QTY);
            //检查是否拣货量已经扣除拣货取消
            var has_check_pick_qty_exclude_picking_cancel = CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10190", null, false);
            // Picked quantity defaults to the allocated total; with the SYS-10190 switch on it
            // uses the picked total instead, e.g. allocated 30 and picked 20 give 30 normally and
            // 20 with the switch on.
            var xckL = pickDetails.Sum(d => d.ALLOCATED_QTY);
            if (has_check_pick_qty_exclude_picking_cancel)
            {
                xckL = pickDetails.Sum(d => d.PICKED_QTY);
            }
            // kcL totals every available row for the owner, SKU and location, not just the scanned
            // pallet.
            var kcL = inventories.Sum(d => d.AVAILABLE_QTY);

            //Pack服务
            var skuService = _unity.Resolve<SkuPackService>();
            // Init must run before GetPack; a null PACK_QTY makes planPackage 0.
            skuService.Init(packid);
            var skuInfo = skuService.GetPack("4", true);
            var planPackage = skuInfo.PACK_QTY ?? 0;

            // For example, kcL 100, xckqL 150 and xckL 50 give 100 == 100, so with no other
            // waybills a single FLAG 0 row is returned without allocating anything.
            List<object> list = new List<object>();
            //第一种情况 ，出货量等于托盘总量，要么是只有一个订单，要么已有的订单总量、出货量相等
            if (kcL == (xckqL - xckL) && !lpnSoNo.Any())
            {
                list.Add(new
                {
                    FLAG = 0,
                    LPN = Lpn,
                    SKU_ID = info.SKU_ID,
                    SKU_NAME = info.SKU_NAME,
                    AVAILABLE_QTY = kcL,
                    VASOSTAT = 0,
                    LOC = loc,
                    PLAN_PACKAGE = planPackage,
                    LOT_ATTR03 = info.LOT_ATTR03,
                    LOT_ATTR02 = info.LOT_ATTR02,
                    PRODUCE_DATE = info.PRODUCE_DATE,
                    STOCKUP_QTY = xckqL,
                    WAY_NO = wayNo,
                    TRAILER_NUMBER = orders.Where(d => d.WAYBILL_NO == wayNo).FirstOrDefault()?.shipping_transport?.TRAILER_NUMBER,
                    CUSTOMER_ID = orders.FirstOrDefault()?.shipping_trade_partner?.CUSTOMER_ID,
                    CUSTOMER_NAME = orders.FirstOrDefault()?.shipping_trade_partner?.CUSTOMER_NAME,
                    LOT_ATTR06 = info.LOT_ATTR06,
                    LOT_ATTR07 = info.LOT_ATTR07
                });
            }
            else
            {
                // If the pallet has no available rows here, allocation is skipped and only
                // existing pick-list lines for the pallet can produce rows.
                var newsku = inventories.FindAll(d => d.LPN_ID == Lpn);
                if (newsku.Any())
                {
                    //1、检查数据库流水表库存与库存余量是否一致，先检查该货品资源是否是可用
                    CheckInvIsEnable(Lpn, stockupDetails, newsku);

                    // The lock is keyed by this method name and the LPN, uses NoWait, and is
                    // disposed by the using block, including on the early return below.
                    using (var skuLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("GetLpnInvInfo", Lpn, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, null, null, null))
                    {
                        LogEx.LogInfo("开始按托盘分配拣货");
                        // The warehouse id is set before Lock is called.
                        skuLock.SetWhId(CommonMethod.GetWhGid(_unity));
                        skuLock.Lock();
                        var lpnSum = newsku.Sum(d => d.AVAILABLE_QTY);
                        // When the customer's stock-up quantity covers the whole pallet,
                        // allocation targets the scanned waybill's orders; otherwise it targets
                        // all of the customer's orders, e.g. xckqL 80 against lpnSum 100 takes the
                        // second path.
                        if (xckqL >= lpnSum)
                        {
                            AllocationAndPickByLpn(Sord, newsku, orders.FindAll(d => d.WAYBILL_NO == wayNo), stockupDetails, pickDetails);
                        }
                        else
                        {
                            AllocationAndPickByLpn(Sord, newsku, orders.FindAll(d => d.shipping_trade_partner?.CUSTOMER_ID == CUSTOMER_ID), stockupDetails, pickDetails);
                            // With more than one loaded order, HalfLpnPick fills list and it is
                            // returned directly, skipping the FLAG 1 rows and the closing log.
                            if (customId != null && customId.Count() > 1)
                            {
                                HalfLpnPick(Lpn, wayNo, trno, info, CUSTOMER_ID, stockupDetails, orders, xckqL, planPackage, list, newsku, pickDetails);
                                return list;
                            }
                        }
                        LogEx.LogInfo("托盘分配拣货完成");
                    }
                }

                // This runs after any allocation above and keeps only pick lines on this pallet
                // for this customer with a nonzero allocated plus picked quantity.
                var shipIDarr = _repo.GetByQuery<v_shipping_pick_list>(p => ordersID.Contains(p.SHIPPING_ORDER_ID) && p.LPN_ID == Lpn && p.CUSTOMER_ID == CUSTOMER_ID && p.ALLOCATED_QTY + p.PICKED_QTY > 0, true, true);
                // Because the query already fixes CUSTOMER_ID, groups differ only by
                // CUSTOMER_NAME.
                var groupByShip = shipIDarr.GroupBy(d => new { d.CUSTOMER_ID, d.CUSTOMER_NAME });
                foreach (var shiparr in groupByShip)
                {
                    // Quantities are summed over all of shipIDarr rather than the group, e.g.
                    // pallet available 100 and allocated 60 give AVAILABLE_QTY 40 and STOCKUP_QTY
                    // 60.
                    list.Add(new
                    {
                        FLAG = 1,
                        LPN = Lpn,
                        AVAILABLE_QTY = newsku.Sum(d => d.AVAILABLE_QTY) - shipIDarr.Sum(d => d.ALLOCATED_QTY + d.PICKED_QTY),
                        STOCKUP_QTY = shipIDarr.Sum(d => d.ALLOCATED_QTY + d.PICKED_QTY),
                        LOT_ATTR03 = newsku.FirstOrDefault(d => d.AVAILABLE_QTY > 0)?.LOT_ATTR03 ?? info.LOT_ATTR03,
                        LOT_ATTR02 = newsku.FirstOrDefault(d => d.AVAILABLE_QTY > 0)?.LOT_ATTR02 ?? info.LOT_ATTR02,
                        LOC = info.LOC,
                        PLAN_PACKAGE = planPackage,
                        SKU_ID = info.SKU_ID,
                        SKU_NAME = info.SKU_NAME,
                        PRODUCE_DATE = newsku.FirstOrDefault()?.PRODUCE_DATE ?? info.PRODUCE_DATE,
                        STOCKUP_QTY1 = xckqL,
                        WAY_NO = wayNo,
                        TRAILER_NUMBER = orders.Where(d => d.WAYBILL_NO == wayNo).FirstOrDefault()?.shipping_transport?.TRAILER_NUMBER,
                        CUSTOMER_ID = shiparr.Key.CUSTOMER_ID,
                        CUSTOMER_NAME = shiparr.Key.CUSTOMER_NAME,
                        LOT_ATTR06 = info.LOT_ATTR06,
                        LOT_ATTR07 = info.LOT_ATTR07
                    });
                }
            }

            // Logs the total elapsed seconds for the paths that reach the end of the method.
            this.WmsLogInfo($"结束：{nameof(GetLpnInvInfo)}", "", (DateTime.Now - currentTime).TotalSeconds.ToString());
            return list;
        }

    }
    
}
