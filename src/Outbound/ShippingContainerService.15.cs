/*
 * Runs automatic stock-up for one shipping container. It loads the stock-up detail rows tied to
 * the container's orders and, when pick DTOs are given, keeps only rows whose location and SKU
 * they name. For each order and order line, the allocation, stock-up and pick processors then lock
 * stock, create pick details pointed at the container and write back the picked quantities. All of
 * this runs in one database transaction that commits only after every order is done. A background
 * scoped task then updates wave statuses and runs replenishment for each wave and SKU, and any
 * failure resets the unit of work, rolls back and rethrows.
 */
using SCM.WMS7.DTO;
using Microsoft.EntityFrameworkCore;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Event;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 出站订单移库Service类
    /// </summary>
    public partial class ShippingContainerService : BaseService, IShippingContainerService
    {
        /// <summary>
        /// 容器自动备货执行
        /// </summary>
        /// <param name="containerModel"></param>
        /// <param name="dtos"></param>
        private void ContainerStockupExec(shipping_container containerModel, List<ShippingContainerPickQueryDTO> dtos)
        {
            // Looks up the container's orders by customer and container id; no rows means there is
            // nothing to stock up, so Outbound_000364 is thrown.
            var containerDis = _repo.SqlQuery<ContainerStockupExecQuery>(BraritoSql.CONTAINER_STOCKUP_EXEC_REN_ORDER_ID, containerModel.CUSTOMER_ID, containerModel.SHIPPING_CONTAINER_ID);
            if (!containerDis.Any())
            {
                throw new BusinessException(C.R("Outbound_000364"));
            }

            //获取备货明细数据           
            List<string> orderdis = containerDis.Select(s => s.SHIPPING_ORDER_ID).ToList();
            // Only stock-up rows whose target LPN is this container count; the unfiltered
            // stockupsQuery is kept because UpdateStockupContainer later receives it rather than
            // the filtered list.
            var stockupsQuery = _repo.GetByQuery<shipping_stockup_detail>(q => orderdis.Contains(q.SHIPPING_ORDER_ID) && q.TO_LPN_ID == containerModel.SHIPPING_CONTAINER_ID);
            var stockups = stockupsQuery;
            if (dtos != null)
            {
                // Each DTO is keyed by LOC plus SKU through GenerateUniqueKey, and a stock-up row
                // survives only if its own LOC and SKU key is among the dictionary keys.
                var LocSkuGroups = dtos.GroupBy(g => CommonMethod.GenerateUniqueKey(g.LOC, g.SKU_ID)).ToDictionary(k => k.Key, v => v.ToList());
                stockups = stockupsQuery.Where(w => LocSkuGroups.Keys.Contains(CommonMethod.GenerateUniqueKey(w.LOC, w.SKU_ID))).ToList();
            }
            // The filter can leave nothing, for example when the DTOs name locations this
            // container never stocked, which raises the same error as an empty container.
            if (stockups.Count == 0)
            {
                throw new BusinessException(C.R("Outbound_000364"));
            }
            //登录用户
            var loginUser = UserContext.GetLoginUser();
            // The user and session id are captured here so the background task can restore them
            // with SetLogicalLoginUser after the request context is gone.
            var userssid = UserContext.GetUserSessionID();

            //获取订单处理器         
            List<string> owneridList = stockups.Select(s => string.IsNullOrEmpty(s.SKU_OWNER_ID) ? s.OWNER_ID : s.SKU_OWNER_ID).Distinct().ToList();
            var skuidList = stockups.Select(s => s.SKU_ID).Distinct();
            var skuList = _repo.GetByQuery<sku>(q => owneridList.Contains(q.OWNER_ID) && skuidList.Contains(q.SKU_ID));

            List<string> packids = skuList.Select(s => s.PACK_ID).Distinct().ToList();
            // Pack detail rows at PACK_LEVEL "3" supply the PACK_QTY that turns picked case counts
            // into unit quantities.
            var packdetailList = _repo.GetByQuery<pack_detail>(q => packids.Contains(q.PACK_ID) && q.PACK_LEVEL == "3");

            _unity.Resolve<OutboundCommonMethod>();
            StockupProcessor stockproccessor = _unity.Resolve<StockupProcessor>();
            AllocationProcessor allocationProcessor = _unity.Resolve<AllocationProcessor>();
            PickProcessor pickProcessor = _unity.Resolve<PickProcessor>();
            _unity.Resolve<ShippingContainerService>();
            var stockupgGroup = stockups.GroupBy(n => n.SHIPPING_ORDER_ID);

            // Every save through the unit of work below runs inside this transaction, so nothing
            // is final until it commits after the last order.
            var transaction = _unitofWork.DataContext.Database.BeginTransaction(); //开启事务,只操作一个数据库
            try
            {
                List<shipping_pick_detail> pickdetailList = new List<shipping_pick_detail>();
                foreach (var item in stockupgGroup)
                {
                    // Per order, omsorderqty totals the allocated quantity and wsorderqty totals
                    // the picked quantity across all of its lines.
                    decimal omsorderqty = 0;  //统计>oms计划数量
                    decimal wsorderqty = 0;  //统计>ws计划数量
                    List<shipping_pick_detail> wspickdetaillist = new List<shipping_pick_detail>();
                    foreach (var det in item.GroupBy(g => new { g.SHIPPING_ORDER_ID, g.ORDER_LINE_ID }))
                    {
                        List<ShippingWaveStockupDTO> desktockups = new List<ShippingWaveStockupDTO>();//分配备货使用
                        if (dtos != null)
                        {
                            //分配明细行 
                            List<string> locs = det.Select(s => s.LOC).Distinct().ToList();
                            // SKU and owner come from the first row of the line group, so every
                            // row in the group is treated as the same SKU.
                            var ownerid = string.IsNullOrEmpty(det.First().SKU_OWNER_ID) ? det.First().OWNER_ID : det.First().SKU_OWNER_ID;

                            var skuModel = skuList.FirstOrDefault(f => f.OWNER_ID == ownerid && f.SKU_ID == det.First().SKU_ID);
                            var packdet = packdetailList.FirstOrDefault(f => f.PACK_ID == skuModel.PACK_ID);
                            //wave缺货量 分配1的属于整箱，所以先分配整箱的，再拆散分配
                            var sumqty = dtos.Where(f => locs.Contains(f.LOC) && f.SKU_ID == det.First().SKU_ID).Sum(s => s.ACTUAL_CASE_PICK_QTY).GetValueOrDefault(); //拣货箱数
                            // Units to pick equal the summed case count times PACK_QTY; for
                            // example, 3 cases at PACK_QTY 12 give 36 units.
                            decimal surqty = sumqty * packdet.PACK_QTY.Value;//拣货的单品数
                                                                             //继续分配
                            foreach (var detail in det.ToList())
                            {
                                ShippingWaveStockupDTO desktockup = Quantum.FrameWorkCore.EFEx.AutoMapperTool.Map<shipping_stockup_detail, ShippingWaveStockupDTO>(detail);
                                // Rows are filled greedily in order: with 36 units and rows that
                                // have 20 and 30 still open, the first takes 20, leaving 16 for
                                // the second, and the loop then stops; units beyond all open
                                // quantity are not assigned.
                                var noallocqty = detail.STOCKUP_QTY - detail.PICKED_QTY;

                                if (noallocqty >= surqty)
                                {
                                    desktockup.PICKED_QTY = surqty;
                                    surqty = 0;
                                }
                                else
                                {
                                    desktockup.PICKED_QTY = CommonMethod.GetDecReduce(detail.STOCKUP_QTY, detail.PICKED_QTY);
                                    surqty -= desktockup.PICKED_QTY.GetValueOrDefault();
                                }

                                desktockups.Add(desktockup);
                                // The loop stops once the units run out, so later rows get no
                                // entry in desktockups and are not allocated.
                                if (surqty == 0)
                                    break;
                            }

                        }
                        else
                        {
                            foreach (var detail in det.ToList())
                            {
                                ShippingWaveStockupDTO desktockup = Quantum.FrameWorkCore.EFEx.AutoMapperTool.Map<shipping_stockup_detail, ShippingWaveStockupDTO>(detail);
                                // Without DTOs, each row asks to pick its full open quantity,
                                // STOCKUP_QTY minus PICKED_QTY.
                                desktockup.PICKED_QTY = detail.STOCKUP_QTY.Value - detail.PICKED_QTY.Value;
                                desktockups.Add(desktockup);
                            }
                        }

                        //回调哪些明细需要拣货                
                        allocationProcessor.SetProcessData(det.Key.SHIPPING_ORDER_ID, det.Key.ORDER_LINE_ID.Value, true, true, null, true);
                        // The allocation processor must have loaded the order line; if it did not,
                        // Outbound_000006 is thrown and the whole transaction rolls back.
                        if (allocationProcessor.Detail == null)
                        {
                            throw new BusinessException(C.R("Outbound_000006"));
                        }

                        stockproccessor.SetProcessData(allocationProcessor.Detail, true, true);
                        // The stock-up processor, bound to this line, turns the requested rows
                        // into pick detail candidates, which allocation then locks as stock.
                        var stocktockpickdetailList = stockproccessor.GeneratePickDetail(desktockups);

                        //备货，操作锁库
                        allocationProcessor.ManualExceute(stocktockpickdetailList);

                        // Every allocated pick is pointed at this container as its target LPN
                        // before it reaches the pick processor.
                        foreach (var pick in allocationProcessor.PickDetails)
                        {
                            pick.TO_LPN_ID = containerModel.SHIPPING_CONTAINER_ID;
                        }
                        //oms单据数量加
                        omsorderqty += allocationProcessor.PickDetails.Sum(s => s.ALLOCATED_QTY).GetValueOrDefault();

                        //=============2 生成拣货明细======================                        
                        pickProcessor.UpdateWave = false;
                        // The pick processor is set not to update the wave, to ignore status and
                        // to skip stock-up before it consumes the allocated picks.
                        pickProcessor.IgnoreStatus();
                        pickProcessor.HasStockup = false;
                        pickProcessor.SetProcessData(allocationProcessor.Order, allocationProcessor.Detail, null, true, false, true, false, true);

                        pickProcessor.ManualExceute(allocationProcessor.PickDetails);
                        wspickdetaillist.AddRange(pickProcessor.PickDetails);

                        //wave拣货数量加
                        var signleqty = pickProcessor.PickDetails.Sum(s => s.PICKED_QTY).GetValueOrDefault();
                        // The picked total of the line feeds the order's wave quantity and is also
                        // what the stock-up processor deducts from the rows.
                        wsorderqty += signleqty;

                        //回写备货明细信息
                        stockproccessor.SetProcessData(pickProcessor.Detail, null, true, true, true, true, true, true);
                        stockproccessor.SetStockup(desktockups);
                        stockproccessor.Exceute(signleqty); //备货oms缺货量减
                    }

                    //回写订单数量
                    allocationProcessor.UpdateOrderInfo(omsorderqty, 0);
                    // Order-level quantities are written once per order, after all of its lines
                    // are processed.
                    pickProcessor.UpdateOrderInfo(wsorderqty);

                    //执行打印动态sql语句
                    if (!string.IsNullOrEmpty(allocationProcessor.ExecSqlStr))
                        _unitofWork.DataContext.Database.ExecuteSqlRaw(allocationProcessor.ExecSqlStr);
                    // Both processors may have built raw SQL while they ran; it is executed only
                    // when non-empty.
                    if (!string.IsNullOrEmpty(pickProcessor.ExecSqlStr))
                        _unitofWork.DataContext.Database.ExecuteSqlRaw(pickProcessor.ExecSqlStr);

                    //生成pick明细
                    if (wspickdetaillist.Any())
                        _unitofWork.DataContext.shipping_pick_detail.AddRange(wspickdetaillist);
                    // Pick details and order quantities are saved before UpdateOrderStatus runs
                    // for this order.
                    _unitofWork.Commit();

                    //更新订单状态
                    pickProcessor.UpdateOrderStatus();
                    //记录订单操作日志
                    if (pickProcessor.ShppingOperations != null && pickProcessor.ShppingOperations.Any())
                    {
                        foreach (var row in pickProcessor.ShppingOperations)
                        {
                            // Each operation log text is passed through the Outbound_000365 format
                            // together with the container id.
                            row.OPERATION_LOG = string.Format(C.R("Outbound_000365"), row.OPERATION_LOG, containerModel.SHIPPING_CONTAINER_ID);
                        }
                        _unitofWork.DataContext.shipping_operation.AddRange(pickProcessor.ShppingOperations);
                    }

                    //修改订单状态
                    _unitofWork.Commit();
                    //发送事件到oms
                    pickProcessor.SendMessageToOMS();
                    // Pick details from every order are gathered so AddDetails can record them in
                    // one call after the loop.
                    pickdetailList.AddRange(wspickdetaillist);
                }

                //记录录入记录
                _order = containerModel;
                // _order is pointed at this container before AddDetails records the pick details
                // of every order.
                AddDetails(pickdetailList);

                //修改备货明细状态
                UpdateStockupContainer(stockupsQuery, containerModel, "N");

                // One operation log entry is written against the container id.
                this.OperationLog(new List<string>() { containerModel.SHIPPING_CONTAINER_ID }, "OutboundInfoService_000427", "SHIPPING_CONTAINER", false, null, false);

                _unitofWork.Commit();
                // Only here do the saves from all orders become durable; the task below starts
                // after this commit.
                transaction.Commit();

                //生成作业任务
                var wh = _unity.Resolve<SCM.RoleManage.DTO.WHConfigQueryDTO>();

                // The task runs in its own child container and context, so its work does not share
                // this method's transaction.
                ScopedTask.Run((IWmsWorkContext scopedUnity) =>
                {
                    CommonMethod.SetLogicalLoginUser(loginUser, userssid);
                    using (var scope = UnityTool.GetCreateChildContainer(ref wh))
                    {
                        var taskUnity = scope.WorkContext as IWmsWorkContext;
                        // Order ids are rebuilt from the filtered stockups, so only orders that
                        // actually had rows stocked are handled.
                        orderdis = stockups.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                        var waveRep = taskUnity.Resolve<CrudRepository<wave_detail>>();
                        var sProcessor = taskUnity.Resolve<OutboundCommonMethod>();
                        // Wave rows for these orders are grouped by wave, each wave's status is
                        // updated, and the stock-up rows of its orders are collected under the
                        // wave id, which grouping keeps unique.
                        List<wave_detail> waveids = waveRep.GetByQuery(q => orderdis.Contains(q.SHIPPING_ORDER_ID));
                        var waveGruop = waveids.GroupBy(n => n.WAVE_ID);
                        var containerskus = new Dictionary<string, List<shipping_stockup_detail>>();
                        foreach (var item in waveGruop)
                        {
                            sProcessor.UpdateWaveStatus(string.Empty, item.Key, null, taskUnity, true);

                            List<string> temporderids = waveids.Where(w => w.WAVE_ID == item.Key).Select(s => s.SHIPPING_ORDER_ID).ToList();
                            containerskus.Add(item.Key, stockups.Where(w => temporderids.Contains(w.SHIPPING_ORDER_ID)).ToList());
                        }
                        foreach (var item in containerskus)
                        {
                            foreach (var items in item.Value.GroupBy(g => g.SKU_ID))
                            {
                                // Replenishment runs once for each wave and SKU pair, given the
                                // distinct locations that SKU was stocked from.
                                ExcReplenishment(taskUnity, item.Key, items.Key, items.Select(s => s.LOC).Distinct().ToList());
                            }
                        }
                    }

                });

            }
            catch (Exception ex)
            {
                // The unit of work is reset and the transaction rolled back before the exception
                // is rethrown, so none of the saves above persist.
                _unitofWork.Reset();
                transaction.Rollback();
                throw ex;
            }
            finally
            {
                // The transaction is disposed whether the method commits or fails.
                transaction?.Dispose();
            }
        }
    }
}
