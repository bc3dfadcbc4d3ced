/*
 * Allocates and picks inventory held on one LPN against a customer's shipping orders, then reports
 * the outcome to the caller. HalfLpnPick compares the customer's total stock-up quantity with the
 * available quantity of the given inventory rows and calls AllocationAndPickByLpn for that
 * customer's order. It then re-reads the pick list and the remaining LPN stock, and adds a summary
 * object with code 2 to the caller's result list. AllocationAndPickByLpn runs AllocateAndPick
 * between disabling and re-enabling unit-of-work commits, then commits. InitInvAvaQty trims
 * inventory rows in place so their available quantities add up to a requested pick quantity.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.LinqEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Helper;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : BaseService, IYLYNService, IAppService
    {
        private void HalfLpnPick(string Lpn, string wayNo, string trno, vinventory info, string CUSTOMER_ID
            , List<shipping_stockup_detail> locstockupInfo, List<shipping_order> orderInfos, decimal? stockupQty
            , decimal packQty, List<object> result, List<vinventory> invs,List<shipping_pick_detail> locpickInfo)
        {
            // The filter keeps only CUSTOMER_ID rows, so grouping yields at most one entry: that
            // customer's summed stock-up quantity, ordered largest first.
            var sigeInfo = locstockupInfo.FindAll(d => d.CUSTOMER_ID == CUSTOMER_ID)
                .GroupBy(d => d.CUSTOMER_ID).Select(d => new
                {
                    d.Key
                    ,
                    STOCKUP_QTY = d.Sum(s => s.STOCKUP_QTY)
                }).OrderByDescending(d => d.STOCKUP_QTY);

            // Total quantity available on the supplied rows; for example, rows of 6 and 4 give 10.
            var unPickQty = invs.Sum(d => d.AVAILABLE_QTY);
            // With a stock-up total of 12 and 10 available, this entry is chosen because the
            // demand exceeds what the rows hold.
            var sigle = sigeInfo.FirstOrDefault(d => d.STOCKUP_QTY > unPickQty);

            string log = string.Empty;
            //有单个满足的优先
            if (sigle != null)
            {
                var order1 = orderInfos.FirstOrDefault(p => p.CUSTOMER_ID == CUSTOMER_ID);
                log += string.Format("客户:{0}:待下架量{1}", order1?.shipping_trade_partner?.CUSTOMER_NAME,unPickQty);
                AllocationAndPickByLpn("", invs, new List<shipping_order>() { order1 }, locstockupInfo,locpickInfo);
            }
            else
            {
                // Entries whose stock-up total fits within the available quantity; a total of 8
                // against 10 available lands here.
                var pStockAll = sigeInfo.Where(d => d.STOCKUP_QTY <= unPickQty).OrderByDescending(d => d.STOCKUP_QTY).ToList();
                //都不满足取最大的发
                if (pStockAll != null && pStockAll.Any())
                {
                    var order1 = orderInfos.FirstOrDefault(p => p.CUSTOMER_ID == CUSTOMER_ID);
                    log += string.Format("客户:{0}:待下架量{1}", order1?.shipping_trade_partner?.CUSTOMER_NAME, unPickQty);
                    AllocationAndPickByLpn("", invs, new List<shipping_order>() { order1 }, locstockupInfo,locpickInfo);
                }
                else
                {
                    // Walks the entries largest first, logging each entry's share and subtracting
                    // it from unPickQty. Once a share covers the rest, unPickQty becomes 0 and the
                    // next pass stops. Every pass that runs calls the allocation with the
                    // customer's order.
                    foreach (var pStock in sigeInfo)
                    {
                        if (unPickQty == 0)//直接退出
                        {
                            break;
                        }
                        //都不满足取最大的发
                        var order1 = orderInfos.FirstOrDefault(p => p.CUSTOMER_ID == CUSTOMER_ID);
                        if (pStock.STOCKUP_QTY >= unPickQty)
                        {
                            log += string.Format("客户:{0}:待下架量{1}", order1?.shipping_trade_partner?.CUSTOMER_NAME, unPickQty);
                            unPickQty = 0;
                        }
                        else
                        {
                            //按所在客户建立上架单,下架单
                            unPickQty = (unPickQty - pStock.STOCKUP_QTY);
                            log += string.Format("客户:{0}:待下架量{1}", order1?.shipping_trade_partner?.CUSTOMER_NAME, pStock.STOCKUP_QTY);
                        }

                        AllocationAndPickByLpn("", invs, new List<shipping_order>() { order1 }, locstockupInfo,locpickInfo);
                    }
                }
            }

            // Reads the pick list after the allocation commit, so the counts reflect the
            // allocation just made.
            var ordersID = orderInfos.Select(d => d.SHIPPING_ORDER_ID).Distinct();
            // Pick-list lines of these orders on this LPN for the customer that still carry
            // allocated or picked quantity; their sum becomes CountsToBeCompleted.
            var info1 = _repo.GetByQuery<v_shipping_pick_list>(p => ordersID.Contains(p.SHIPPING_ORDER_ID)
                 && p.LPN_ID == Lpn
                   && p.CUSTOMER_ID == CUSTOMER_ID
                  && (p.ALLOCATED_QTY + p.PICKED_QTY) > 0
                 , true, true);

            // This dereference requires orderInfos to hold an order for CUSTOMER_ID; otherwise it
            // throws.
            var TRADE_PARTNER_CD = orderInfos.FirstOrDefault(p => p.CUSTOMER_ID == CUSTOMER_ID)
                        .shipping_trade_partner;
          
            // Remaining stock of the same owner and SKU on this LPN. Its sum becomes CountNum,
            // which falls back to 0 when no row is found.
            var invInfo = _repo.GetByQuery<vinventory>(p => p.OWNER_ID == info.OWNER_ID
                && p.SKU_ID == info.SKU_ID
                && p.LPN_ID == Lpn
                && p.AVAILABLE_QTY > 0, true, true);

            // The First calls require invs to contain at least one row whose LPN_ID equals Lpn;
            // otherwise they throw.
            var result1 = new
            {
                code = 2,
                lpn = Lpn,
                CountNum = invInfo != null && invInfo.Count != 0 ? invInfo.Sum(d => d.AVAILABLE_QTY) : 0m,
                CountsToBeCompleted = info1.Sum(d => d.ALLOCATED_QTY + d.PICKED_QTY),
                COUNTS33 = invs.First(p => p.LPN_ID == Lpn).LOT_ATTR03,
                COUNTS8 = invs.First(p => p.LPN_ID == Lpn).LOT_ATTR02,
                LOCNAME = info.LOC,
                SUBMITQTY = packQty,
                SKUID = info.SKU_ID,
                SKUNAME = info.SKU_NAME,
                Date = invs.First().PRODUCE_DATE,
                StockUpQty = stockupQty,
                way_no = wayNo,
                plateno = orderInfos.Where(p => p.CUSTOMER_ID == CUSTOMER_ID).FirstOrDefault()?.shipping_transport?.TRAILER_NUMBER,
                CustomerID = CUSTOMER_ID,
                Customer = TRADE_PARTNER_CD.CUSTOMER_NAME,
                Log = log,
                LOTATTR06 = info.LOT_ATTR06,
                LOTATTR07 = info.LOT_ATTR07
            };

            result.Add(result1);
        }
        public void AllocationAndPickByLpn(string sord, List<vinventory> invavInfo, List<shipping_order> orderInfos,
            List<shipping_stockup_detail> stockupAllDatas,List<shipping_pick_detail> pickAllDatas)
        {
            // The start log measures from this timestamp, so it records about zero seconds. The
            // end log records the total elapsed time, commit included.
            var now = DateTime.Now;
            // AllocateAndPick runs between ProhibitCommit and ResetCommit, and Commit is called
            // only after commits have been re-enabled.
            WmsLogInfo("开始：AllocationAndPickByLpn", "", DateTime.Now.Subtract(now).TotalSeconds.ToString());
            //关闭其他事务提交
            UnitOfWorkWrap.ProhibitCommit();
            //调用分配函数
            AllocateAndPick(invavInfo, orderInfos, stockupAllDatas, pickAllDatas,sord, false);
            // 允许其他事务提交
            UnitOfWorkWrap.ResetCommit();
            //事务提交
            this.Commit();
            WmsLogInfo("结束：AllocationAndPickByLpn", "", DateTime.Now.Subtract(now).TotalSeconds.ToString());
        }

        /// <summary>
        /// 计算并分配库存
        /// </summary>
        public List<vinventory> InitInvAvaQty(List<vinventory> invs, decimal pickQty)
        {
            //全部出
            if (pickQty == 0m)
            {
                // A pick quantity of zero means the whole list is taken, so the rows are returned
                // untouched.
                return invs;
            }
            //分配库存
            foreach (vinventory invOne in invs)
            {

                // After the demand is met, every later row is set to 0, so the final filter drops
                // it.
                if (pickQty == 0m)
                {
                    invOne.AVAILABLE_QTY = 0;
                }
                else if (invOne.AVAILABLE_QTY >= pickQty)
                {
                    // Rows of 5, 8 and 4 with a pick quantity of 10: the first row keeps 5 and
                    // leaves 5 to pick, this row is cut from 8 to 5, and the third row becomes 0.
                    invOne.AVAILABLE_QTY = pickQty;
                    pickQty = 0m;
                }
                else
                {
                    // A row smaller than the remaining demand keeps its full quantity and reduces
                    // what is left to pick.
                    pickQty = pickQty - invOne.AVAILABLE_QTY.Value;
                }
            }
            // Returns the same row objects, now modified. If the rows hold less than pickQty in
            // total, every row keeps its quantity and all are returned.
            return invs.FindAll(d => d.AVAILABLE_QTY > 0);
        }
    }
}
