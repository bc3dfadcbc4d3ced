/*
 * Allocates available inventory to shipping order lines against their stockup rows, then runs the
 * allocation and, when preset allocation is on, the pick processors per order line. Inventory
 * rows, stockup DTO copies and order lines are matched by SKU, location, produce date and
 * LOT_ATTR03, and quantities are consumed greedily in list order. Matching writes back to the
 * inventory AVAILABLE_QTY and the stockup PICKED_QTY, so later lines see what earlier lines used.
 * The new pick rows and stockup rows built in memory are then grouped by order and line and passed
 * to processors that were resolved once and reconfigured for each group.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.Applications;
using Quantum.Commands.DynamicQueries;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Foundation.IdGeneration;
using Quantum.FrameWorkCore.Foundation.ObjectMap;
using Quantum.FrameWorkCore.Foundation.UnityOperate;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility.FileSyncMethod;
using Quantum.Framework.WebApp;
using SCM.Contract.Cloud.Api.Models.Common;
using SCM.Contract.WebApi.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.BE.xs;
using SCM.WMS7.DTO.BE.DALBEDEXItems;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.OMS;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.DbContexts;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Helper;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Wrapper;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : BaseService, IYLYNService, IAppService
    {
        /// <summary>
        /// 分配拣货逻辑
        /// </summary>
        /// <param name="invavs"></param>
        /// <param name="orderInfos"></param>
        /// <param name="stockupAllDatas"></param>
        /// <param name="pickAllDatas"></param>
        /// <exception cref="BusinessException"></exception>
        private void AllocateAndPick(List<vinventory> invavs, List<shipping_order> orderInfos, List<shipping_stockup_detail> stockupAllDatas, List<shipping_pick_detail> pickAllDatas, string sord, bool isTotalLoc)
        {

            LogEx.LogInfo($"库存invavs");
            // These processor instances are resolved once and reused for every order-line group
            // below, so their settings are set again on each pass of the final loop.
            var stockupSvc = _unity.Resolve<Common.Processor.OrderProcessor.StockupProcessor>();
            var alcSvc = _unity.Resolve<AllocationProcessor>();
            var pickSvc = _unity.Resolve<PickProcessor>();

            // Empty or null inventory, orders or qualifying order details each stop the method
            // with a BusinessException before any state is changed.
            if (invavs == null || !invavs.Any())
            {
                throw new BusinessException($"未查询到符合条件的库存信息");
            }

            if (orderInfos == null || !orderInfos.Any())
            {
                throw new BusinessException($"未查询到符合条件的订单信息");
            }

            var order = _unity.Resolve<OutboundInfoService>();

            // This switch changes three things below: how much of a stockup row counts as open,
            // which step allocation skips, and whether the pick processor runs.
            var Presets = CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10190");//预设分配

            //取得该订单关联条件
            var udfs = orderInfos.Select(s => s.shipping_udf).ToList();
            //确认要处理的订单
            //取得该订单的明细信息
            var orderDetailInfo = orderInfos.FindAll(d => d.shipping_order_detail != null && d.shipping_order_detail.Count > 0)
                .SelectMany(s => s.shipping_order_detail).Where(y => { return y.STOCKUP_QTY.Value > y.ALLOCATED_QTY - y.PICKED_QTY - y.SHIPPED_QTY - y.REVIEWED_QTY; }).ToList();

            // The details kept above belong to orders with a non-empty detail list whose
            // STOCKUP_QTY is greater than ALLOCATED_QTY minus the picked, shipped and reviewed
            // quantities.
            if (orderDetailInfo == null || !orderDetailInfo.Any())
            {
                throw new BusinessException($"未查询到符合条件的订单明细信息");
            }
            _unity.Resolve<Common.Processor.StockupProcessor>();
            var newOrderInfos = orderInfos.Select(s => s.SHIPPING_ORDER_ID).ToList();

            // Matching works on these mapped DTOs. Their PICKED_QTY is raised as inventory is
            // assigned, so a stockup row that is fully used no longer passes the STOCKUP_QTY >
            // PICKED_QTY filters for later inventory or lines.
            List<ShippingWaveStockupDTO> stockupDetails = AutoMapperTool.Map<List<shipping_stockup_detail>, List<ShippingWaveStockupDTO>>(stockupAllDatas);
            var newPickDtailData = new List<ShippingPickDetailQueryDTO>();//分配后的新拣货信息
            var newStockupDta = new List<ShippingWaveStockupDTO>();//分配后的新备货信息
            LogEx.LogInfo($"订单总备货信息stockupAllDatas");
            foreach (var item in orderDetailInfo)//循环订单明细
            {
                // AVAILABLE_QTY is written back further down, so an inventory row used up by an
                // earlier order line drops out of this filter for later lines.
                var invs = invavs.FindAll(d => { return d.SKU_ID == item.SKU_ID && d.AVAILABLE_QTY > 0; });
                // Pending quantity is stockup minus allocated, picked, shipped and reviewed; for
                // example, stockup 10 and allocated 2 with the rest 0 gives 8.
                decimal? waitalcQty = (item.STOCKUP_QTY ?? 0) - item.ALLOCATED_QTY - item.PICKED_QTY - item.SHIPPED_QTY - item.REVIEWED_QTY;
                LogEx.LogInfo($"订单:{item.SHIPPING_ORDER_ID}明细行:{item.LINE_ID} 待分配量{waitalcQty}");
                foreach (var inv in invs)//循环库存
                {
                    // A line whose pending quantity is zero or negative takes no inventory.
                    if (waitalcQty <= 0) break;
                    var rmqty = inv.AVAILABLE_QTY ?? 0;
                    var nowStockupDatas = new List<ShippingWaveStockupDTO>();
                    // With a total location, stockup rows match on order, line and location only.
                    // Otherwise produce date and LOT_ATTR03 must match too.
                    if (isTotalLoc)
                    {
                        nowStockupDatas = stockupDetails.Where(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && w.ORDER_LINE_ID == item.LINE_ID
                          && w.LOC == inv.LOC && w.STOCKUP_QTY > w.PICKED_QTY).ToList();
                    }
                    else
                    {
                        nowStockupDatas = stockupDetails.Where(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && w.ORDER_LINE_ID == item.LINE_ID
                              && w.LOC == inv.LOC && w.PRODUCE_DATE == inv.PRODUCE_DATE && w.LOT_ATTR03 == inv.LOT_ATTR03
                            && w.STOCKUP_QTY > w.PICKED_QTY).ToList();
                        // If no row matches on LOT_ATTR03, the search retries on location and
                        // produce date alone.
                        if (!nowStockupDatas.Any())
                        {
                            nowStockupDatas = stockupDetails.Where(w =>
                            w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && w.ORDER_LINE_ID == item.LINE_ID
                             && w.LOC == inv.LOC && w.PRODUCE_DATE == inv.PRODUCE_DATE
                            && w.STOCKUP_QTY > w.PICKED_QTY).ToList();
                        }
                    }
                    if (nowStockupDatas.Any())
                    {
                        LogEx.LogInfo($"库存备货信息nowStockupDatas");
                        foreach (var tempStockupData in nowStockupDatas)
                        {
                            // Once this inventory row is used up, the remaining stockup rows are
                            // left for the next inventory row.
                            if (rmqty <= 0) break;

                            //分配拣货相关赋值
                            var tempDetail = AutoMapperTool.Map<shipping_order_detail, ShippingPickDetailQueryDTO>(item);

                            tempDetail.Extend(inv);
                            tempDetail.ORDER_STATUS_SC = OrderStatus.New.ToString();
                            tempDetail.ALLOCATED_QTY = 0;
                            tempDetail.PICKED_QTY = 0;
                            tempDetail.SHIPPED_QTY = 0;
                            tempDetail.REVIEWED_QTY = 0;
                            tempDetail.STOCKUP_QTY = 0;
                            tempDetail.EDI_SYNC_FLG = "N";
                            tempDetail.ORDER_LINE_ID = item.LINE_ID;
                            tempDetail.TO_CASE_ID = inv.CASE_ID;
                            tempDetail.TO_LPN_ID = inv.LPN_ID;

                            //相关备货信息
                            LogEx.LogInfo($"添加新的备货拣货信息");
                            //添加新的备货拣货信息
                            var tempstockup = new ShippingWaveStockupDTO();
                            AutoMapperTool.Map(tempStockupData, tempstockup);

                            LogEx.LogInfo($"添加备货拣货信息");
                            // The JSON round trip yields a separate object. newstockup.PICKED_QTY
                            // can then hold just this round's quantity while tempStockupData keeps
                            // the running total.
                            var newstockup = JsonConvert.DeserializeObject<ShippingWaveStockupDTO>(JsonConvert.SerializeObject(tempStockupData));

                            //备货已经走过的量
                            var nowpickQty = pickAllDatas.Where(a => a.SHIPPING_ORDER_ID == tempStockupData.SHIPPING_ORDER_ID
                                      && a.ORDER_LINE_ID == tempStockupData.ORDER_LINE_ID && a.STOCKUP_LINE_ID == tempStockupData.LINE_ID).ToList().Sum(s => (decimal?)s.ALLOCATED_QTY)
                                + newPickDtailData.Where(a => a.SHIPPING_ORDER_ID == tempStockupData.SHIPPING_ORDER_ID
                                      && a.ORDER_LINE_ID == tempStockupData.ORDER_LINE_ID && a.STOCKUP_LINE_ID == tempStockupData.LINE_ID).Sum(s => (decimal?)s.ALLOCATED_QTY);


                            // Quantity still open on this stockup row. Without presets it is
                            // STOCKUP_QTY minus what existing and newly built pick rows already allocated against
                            // this stockup line; with presets it is STOCKUP_QTY minus PICKED_QTY.
                            // Example: stockup 10, existing allocations 4 gives 6.
                            decimal tempQty = CommonMethod.GetDecReduce(tempStockupData.STOCKUP_QTY, nowpickQty);
                            if (Presets)//预设分配
                            {
                                tempQty = CommonMethod.GetDecReduce(tempStockupData.STOCKUP_QTY, tempStockupData.PICKED_QTY);
                            }

                            // When the open stockup covers the remaining inventory, all of it goes
                            // to this row; for example, open 6 and inventory 4 allocates 4 and
                            // leaves the inventory at 0.
                            if (tempQty >= rmqty)
                            {
                                tempStockupData.PICKED_QTY += rmqty;
                                newstockup.PICKED_QTY = rmqty;

                                tempQty = CommonMethod.GetDecReduce(tempQty, rmqty);
                                tempDetail.ALLOCATED_QTY = rmqty;
                                tempDetail.STOCKUP_LINE_ID = tempStockupData.LINE_ID;

                                rmqty = 0;
                                inv.AVAILABLE_QTY = rmqty;
                            }
                            else
                            {
                                // Otherwise only the open stockup is allocated; for example, open
                                // 6 and inventory 10 allocates 6 and leaves AVAILABLE_QTY at 4 for
                                // the next stockup row.
                                tempStockupData.PICKED_QTY += tempQty;
                                newstockup.PICKED_QTY = tempQty;

                                tempDetail.ALLOCATED_QTY = tempQty;
                                tempDetail.STOCKUP_LINE_ID = tempStockupData.LINE_ID;
                                rmqty = CommonMethod.GetDecReduce(rmqty, tempQty);

                                inv.AVAILABLE_QTY = rmqty;
                                tempQty = 0;

                            }
                            // With a total location, only the first copy per order, line and
                            // location is kept, because its PICKED_QTY is recomputed after the
                            // loop. Otherwise each new copy is added unless the list already
                            // contains it.
                            if (isTotalLoc)
                            {
                                if (!newStockupDta.Any(a => a.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && a.ORDER_LINE_ID == item.LINE_ID && a.LOC == inv.LOC))
                                {
                                    newStockupDta.Add(newstockup);
                                }
                            }
                            else
                            {
                                if (!newStockupDta.Contains(newstockup))
                                {
                                    newStockupDta.Add(newstockup);
                                }
                            }
                            // Every pass adds one pick row, so a single inventory row can be split
                            // across several stockup lines.
                            newPickDtailData.Add(tempDetail);

                        }


                    }
                }
            }
            LogEx.LogInfo($"分配的备货信息shippingAllStockups");
            LogEx.LogInfo($"分配信息shippingAllPicks");

            // Both lists must be non-empty: no matched stockup and no allocated pick rows are
            // reported as separate business errors.
            if (!newStockupDta.Any())
            {
                throw new BusinessException($"该托盘未查到待下架的备货信息");
            }
            if (!newPickDtailData.Any())
            {
                throw new BusinessException($"该托盘备货信息未匹配到可分配的库存");
            }

            // For a total location, the kept stockup copy gets PICKED_QTY equal to its STOCKUP_QTY
            // minus the PICKED_QTY on the matching row in stockupAllDatas; for example, 10 and 3
            // give 7.
            if (isTotalLoc)
            {
                foreach (var item in newStockupDta)
                {
                    item.PICKED_QTY = (item.STOCKUP_QTY.Value - stockupAllDatas.Where(a => a.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID
                    && a.ORDER_LINE_ID == item.ORDER_LINE_ID && a.LINE_ID == item.LINE_ID && a.LOC == item.LOC).FirstOrDefault().PICKED_QTY).Value;
                }
            }

            LogEx.LogInfo($"开始分配拣货");
            // Pick rows are processed one group per order and order line, so each processor call
            // sees a single line's allocations.
            foreach (var item in newPickDtailData.GroupBy(g => new { g.SHIPPING_ORDER_ID, LINE_ID = g.ORDER_LINE_ID }))
            {
                var newOrder = orderInfos.Where(a => a.SHIPPING_ORDER_ID == item.Key.SHIPPING_ORDER_ID).FirstOrDefault();
                var orderdetail = orderDetailInfo.Where(a => a.SHIPPING_ORDER_ID == item.Key.SHIPPING_ORDER_ID && a.LINE_ID == item.Key.LINE_ID).FirstOrDefault();

                //装载关联信息
                //关联数据
                var shippingRelatedData = _unity.Resolve<CacheShippingOrderRelatedData>();
                // The related-data cache is registered for this order and handed to both
                // processors before they execute.
                shippingRelatedData.Register(newOrder.SHIPPING_ORDER_ID);
                stockupSvc.SetRelatedData(shippingRelatedData);
                // By default allocation skips the Allocate step. With preset allocation it skips
                // Pick instead, and the pick processor then runs separately below.
                alcSvc.SkipStep = OrderOptionStep.Allocate;
                if (Presets)//预设分配
                {
                    alcSvc.SkipStep = OrderOptionStep.Pick;
                }
                alcSvc.IsUsedNewUpdateOrder = true;

                pickSvc.SetRelatedData(shippingRelatedData);
                pickSvc.SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = true });
                pickSvc.SkipStep = OrderOptionStep.Pick;
                pickSvc.SetIsProcessIgnoreStatus(true);
                pickSvc.IsUsedNewUpdateOrder = false;

                // The shared stockup processor is given the current order line before allocation
                // runs.
                _stockupProc.SetProcessData(orderdetail, true, true);
                var nPickDtailData = item.ToList();
                alcSvc.SetProcessData(nPickDtailData);
                // Allocation runs on this group's pick rows and exposes its result as PickDetails.
                alcSvc.Exceute(newOrder.SHIPPING_ORDER_ID);
                // With preset allocation, picking runs on the allocation output and this line's
                // new stockup rows, so it must come after alcSvc.Exceute.
                if (Presets)//预设分配
                {
                    var stpList = newStockupDta.Where(w => w.SHIPPING_ORDER_ID == item.Key.SHIPPING_ORDER_ID && w.ORDER_LINE_ID == item.Key.LINE_ID).ToList();
                    pickSvc.SetStockups(stpList);
                    pickSvc.SetProcessData(alcSvc.PickDetails);
                    pickSvc.Exceute(newOrder.SHIPPING_ORDER_ID);
                }
            }
            LogEx.LogInfo($"分配拣货完成");

        }

    }
}
