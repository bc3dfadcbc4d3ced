/*
 * Turns a wave's stock-up lines, which must all be for one SKU, into pick details. It runs them
 * through allocation, picking and stock-up booking inside one database transaction, then can
 * attach them to a shipping container and start a pallet status job. The first method checks its
 * input first: positive quantities, one SKU, one customer when a container is given, and one
 * location when an LPN is scanned. It then reads the wave template's whole-pick flag and per-SKU
 * pallet-pick labels and works order by order, with unit-of-work commits between steps so that
 * later SQL sees the new rows. The resolved processors are reused for every order line, so each
 * SetProcessData call replaces the previous line's state. The second method hands the same kind of
 * input to a wave pick process.
 */
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Quantum.Applications.Services;
using Quantum.Applications.Services.Input;
using Quantum.Framework;
using Quantum.Framework.Core.DataBaseManager;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.Search;
using Quantum.FrameWorkCore.ContextIF;
using Quantum.FrameWorkCore.Core.Cache;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.CrudService;
using Quantum.FrameWorkCore.EFEx.DbModelBuilder.DbModelGeneratorClass;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Internal.QueryModelCacheEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Logs;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.InboundPlan;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.WaveStrategy;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DAO;
using SCM.WMS7.Service.Common.DynamicallyData;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.QueryParameters;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inner;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Strategy;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Confirms picks for the given stock-up lines of wave WaveId, optionally onto toLpnId and
        /// a shipping container. The checks before the transaction throw BusinessException without
        /// writing anything.
        /// </summary>
        public string WaveStockupPickByLpnId(string WaveId, string toloc, string shippingContainerId, string customerId, string lpnId, string toLpnId, List<ShippingWaveStockupDTO> stockups, string pickType, ShippingOrderOptions shippingOptions = null)
        {
            string Message = string.Empty;
            //允许分拨
            stockups = stockups.Where(n => n.PICKED_QTY > 0).ToList();
            // Lines with zero or negative picked quantity are dropped first, so a list holding
            // only zero quantities fails here the same way as an empty list.
            if (stockups.Count == 0)
            {
                throw new BusinessException(C.R("WebApiService_000173"));
            }
            //拣货数量大于0且productid是完整的
            var skuIds = stockups.Select(n => n.SKU_ID).Distinct();
            // Every remaining line must share one SKU_ID. Later steps rely on this, such as the
            // embargo check after the order loop, which reads only the last line's SKU.
            if (skuIds.Count() > 1)
            {
                throw new BusinessException(C.R("WebApiService_000174"));
            }
            if (!string.IsNullOrEmpty(shippingContainerId))
            {
                //根据容器代码获取所属货主(容器类型为可混货类型时允许不同订单集中到一个容器)
                //根据容器类型判断是否一定要库存属性都一样才能集中
                //根据容器类型最大容量计算判断是否能集中
                //修改：同一容器下必须只能是同一个客户，同一客户下可以有多个订单
                IShippingService shippingService = unity.Resolve<IShippingService>();
                List<string> orderIds = stockups.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
                // Customer ids come from the trading partners of the distinct orders. Zero and
                // several distinct customers both fail, so a container holds stock for exactly one
                // customer.
                IEnumerable<string> customers = shippingService.GetShippingTradePartnerQueryByParam(CommonMethod.BuildSearchParameters(orderIds.Count, new ConditionItem
                {
                    Field = "SHIPPING_ORDER_ID",
                    Method = QueryMethod.In,
                    Value = orderIds
                })).Select(n => n.CUSTOMER_ID).Distinct();
                if (customers.Count() != 1)
                {
                    throw new BusinessException(C.R("WebApiService_000110"));
                }
                // An empty customerId is filled in from the orders and a given one must match
                // them. Without a container, customerId stays as passed.
                if (string.IsNullOrEmpty(customerId))
                {
                    customerId = customers.First();
                }
                else if (customerId != customers.First())
                {
                    throw new BusinessException(C.R("WebApiService_000111"));
                }
            }
            CrudRepositoryBase cr = unity.Resolve<CrudRepositoryBase>();
            bool IsPartAllPick = false;
            // IsPartAllPick stays false when the wave, its template id or the template is missing,
            // and only the value "Y" turns it on.
            wave wave = cr.GetByID<wave>(WaveId);
            if (wave != null && !string.IsNullOrEmpty(wave.WAVE_TEMPLATE_ID))
            {
                wave_template template = cr.GetByID<wave_template>(wave.WAVE_TEMPLATE_ID);
                //要求整拣所有出库单
                if (template != null)
                {
                    IsPartAllPick = template.IS_PART_ALL_PICK == "Y";
                }
            }
            //获取SKU信息
            ISkuService skuService = unity.Resolve<ISkuService>();
            // The pick type is trimmed and upper-cased, so " l " is treated as "L", and null
            // becomes empty.
            string PickTypestr = pickType?.Trim().ToUpper() ?? "";
            Dictionary<string, string> skupickstd = new Dictionary<string, string>();
            // For any non-empty pick type other than "L", each owner/SKU pair is labelled by
            // comparing its total picked quantity with the rule's PALLET_QTY. With PALLET_QTY 40,
            // lines of 25 and 15 sum to 40 and get the 000175 label, while a total of 30 gets
            // 000176. Keys are OWNER_ID concatenated with SKU_ID.
            if (!string.IsNullOrEmpty(PickTypestr) && PickTypestr != "L")
            {
                //获取SKU对应的整托数
                var skusQtys = from p in stockups
                               group p by new { p.OWNER_ID, p.SKU_ID } into g
                               select new
                               {
                                   OWNER_ID = g.Key.OWNER_ID,
                                   SKU_ID = g.Key.SKU_ID,
                                   PICKED_QTY = g.Sum(a => a.PICKED_QTY)
                               };
                foreach (var item in skusQtys)
                {
                    var rule = skuService.GetValidRule(item.OWNER_ID, item.SKU_ID);
                    if (rule != null && (rule.PALLET_QTY == item.PICKED_QTY))
                    {
                        skupickstd.Add(item.OWNER_ID + item.SKU_ID, C.R("WebApiService_000175"));
                    }
                    else
                    {
                        skupickstd.Add(item.OWNER_ID + item.SKU_ID, C.R("WebApiService_000176"));
                    }
                }

            }
            OutboundCommonMethod outboundCommonMethod = unity.Resolve<OutboundCommonMethod>();
            StockupProcessor stockupProcessor = unity.Resolve<StockupProcessor>();
            AllocationProcessor allocateProcessor = unity.Resolve<AllocationProcessor>();
            PickProcessor pickProcessor = unity.Resolve<PickProcessor>();
            ShippingContainerService shippingContainerService = unity.Resolve<ShippingContainerService>();
            // Everything below runs in one database transaction. The unit-of-work Commit calls
            // save changes into it, and the catch block resets the unit of work and rolls all of
            // them back.
            using var transaction = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                //扫描LPN指示出库
                if (!string.IsNullOrEmpty(lpnId))
                {
                    //检查指示的库存是不是同一库位
                    if (stockups.Select(n => n.LOC).Distinct().Count() > 1)
                    {
                        throw new BusinessException(C.R("WebApiService_000177"));
                    }
                    // A scanned LPN is accepted only if all lines share one location and, when the
                    // LPN has available stock of this owner and SKU, that location is one of the
                    // LPN's locations. An LPN with no such stock passes and is still stamped on
                    // every line.
                    var firstStockup = stockups.First();
                    var locs = cr.GetQueryableByQuery<vinventory>(n => n.LPN_ID == lpnId && n.OWNER_ID == firstStockup.OWNER_ID && n.SKU_ID == firstStockup.SKU_ID && n.AVAILABLE_QTY > 0).Select(n => n.LOC).Distinct().ToList();
                    if (locs.Count > 0 && !locs.Contains(firstStockup.LOC))
                    {
                        throw new BusinessException(string.Format(C.R("WebApiService_000178"), string.Join(",", locs), firstStockup.LOC));
                    }
                    foreach (var item in stockups)
                    {
                        item.LPN_ID = lpnId;
                    }
                }


                var groups = stockups.GroupBy(n => n.SHIPPING_ORDER_ID);
                // The owner is taken from the first line only, so the embargo lookup reads that
                // owner's rules for the SKUs in the list.
                string ownerid = stockups.First().OWNER_ID;
                var skudis = stockups.Select(s => s.SKU_ID).Distinct().ToList();
                // Maps true to SKU ids whose rule has IS_AIR_EMBARGO "Y" and false to the rest. A
                // key is absent when no rule falls in its group, which is why every use checks
                // ContainsKey first.
                var skuairembargo = cr.GetByQuery<sku_rule>(q => q.OWNER_ID == ownerid && skudis.Contains(q.SKU_ID)).GroupBy(s => !string.IsNullOrEmpty(s.IS_AIR_EMBARGO) && s.IS_AIR_EMBARGO.Equals("Y")).ToDictionary(k => k.Key, v => v.Select(s => s.SKU_ID).ToList());
                // Collects the pick details of all orders for the container attach step after the
                // loop.
                List<shipping_pick_detail> dis = new List<shipping_pick_detail>();
                //一次生成所有指示
                foreach (var group in groups)
                {
                    // Qty totals the allocated quantity and uniqtys the picked quantity of this
                    // order; both feed the order-level UpdateOrderInfo calls after the line loop.
                    decimal Qty = 0;
                    decimal uniqtys = 0;

                    List<shipping_pick_detail> sds = new List<shipping_pick_detail>();
                    // Each order line is handled on its own: allocation loads the line, the
                    // stock-up processor turns its rows into pick details, and the details pass
                    // the "PK" license filter before manual allocation.
                    foreach (var i in group.GroupBy(g => new { g.SHIPPING_ORDER_ID, g.ORDER_LINE_ID }))
                    {
                        var tt = i.ToList();
                        var qty = i.Sum(n => n.PICKED_QTY);
                        //先分配获取order
                        allocateProcessor.SetProcessData(i.Key.SHIPPING_ORDER_ID, i.Key.ORDER_LINE_ID.GetValueOrDefault());
                        // A missing order line aborts the whole call, which rolls back the
                        // transaction, including orders already committed by this call.
                        if (allocateProcessor.Detail == null)
                        {
                            throw new BusinessException(C.R("VAS_000007"));
                        }
                        stockupProcessor.SetProcessData(allocateProcessor.Detail);
                        var sps = stockupProcessor.GeneratePickDetail(tt, false, true);
                        UserLisenceMethod.UserLisenceFilter("PK", sps, unity.Resolve<SCM.RoleManage.DTO.WHConfigQueryDTO>());
                        //指示分配
                        allocateProcessor.ManualExceute(sps);
                        //判断是否对应toLPN，设置LPN_ID
                        if (!string.IsNullOrEmpty(toLpnId))
                        {
                            foreach (shipping_pick_detail spd in allocateProcessor.PickDetails)
                            {
                                spd.TO_LPN_ID = toLpnId;
                            }
                        }
                        // The label is set only when a raw pickType was passed. "L" labels every
                        // detail with 000175, and other types take the owner/SKU label from
                        // skupickstd. A whitespace-only pickType sets nothing, because skupickstd
                        // stays empty for it.
                        if (!string.IsNullOrEmpty(pickType))
                        {
                            foreach (shipping_pick_detail pd in allocateProcessor.PickDetails)
                            {
                                if (PickTypestr == "L")
                                {
                                    pd.PICK_UDF1 = C.R("WebApiService_000175");
                                }
                                else
                                {
                                    string pickId = pd.OWNER_ID + pd.SKU_ID;
                                    if (skupickstd.ContainsKey(pickId))
                                    {
                                        pd.PICK_UDF1 = skupickstd[pickId];
                                    }

                                }
                            }
                        }
                        Qty += allocateProcessor.PickDetails.Sum(s => s.ALLOCATED_QTY).GetValueOrDefault();
                        sds.AddRange(allocateProcessor.PickDetails);
                        //设置触发库存处理的指示信息
                        if (IsPartAllPick && skuairembargo.ContainsKey(true) && skuairembargo[true].Contains(allocateProcessor.Detail.SKU_ID))
                        {
                            foreach (var shippingPickDetail in allocateProcessor.PickDetails)
                            {
                                cr.Update(shippingPickDetail);
                            }
                            _unitofWork.Commit();
                        }
                        else
                        {
                            //处理触发库存
                            pickProcessor.IgnoreStatus();
                            pickProcessor.SetOptions(shippingOptions);
                            pickProcessor.SetProcessData(allocateProcessor.Detail);
                            pickProcessor.HasStockup = false;
                            pickProcessor.ManualExceute(allocateProcessor.PickDetails);
                            // pickedQty is summed from the confirmed details and drives both the
                            // order total and the stock-up booking; for example, details of 10 and
                            // 5 pass 15 to Exceute.
                            decimal pickedQty = pickProcessor.PickDetails.Sum(s => s.PICKED_QTY).GetValueOrDefault();
                            uniqtys += pickedQty;
                            //触发库存
                            stockupProcessor.SetProcessData(pickProcessor.Detail);
                            stockupProcessor.SetStockup(tt);
                            stockupProcessor.Exceute(pickedQty);
                        }
                    }
                    //处理订单状态，生成捡货单
                    allocateProcessor.UpdateOrderInfo(Qty);
                    // Raw SQL collected by the allocation processor runs on the same connection,
                    // so it stays inside the transaction.
                    if (!string.IsNullOrEmpty(allocateProcessor.ExecSqlStr))
                    {
                        _unitofWork.DataContext.Database.ExecuteSqlRaw(allocateProcessor.ExecSqlStr);
                    }
                    // Picked totals are written only when something was picked, which never
                    // happens in the embargo branch because uniqtys is not increased there.
                    if (uniqtys > 0)
                    {
                        pickProcessor.UpdateOrderInfo(uniqtys);
                        if (!string.IsNullOrEmpty(pickProcessor.ExecSqlStr))
                        {
                            _unitofWork.DataContext.Database.ExecuteSqlRaw(pickProcessor.ExecSqlStr);
                        };
                    }
                    if (sds.Any())
                    {
                        _unitofWork.DataContext.shipping_pick_detail.AddRange(sds);
                    }
                    //commit一次，后面的存储过程才可以获取指示
                    _unitofWork.Commit();
                    allocateProcessor.UpdateOrderStatus();
                    //生成日志
                    if (allocateProcessor.ShppingOperations != null && allocateProcessor.ShppingOperations.Any())
                    {
                        // When a container is given, its id is formatted into each operation log
                        // entry. The entries are saved with a second commit before
                        // SendMessageToOMS runs.
                        if (!string.IsNullOrEmpty(shippingContainerId))
                        {
                            foreach (var ope in allocateProcessor.ShppingOperations)
                            {
                                ope.OPERATION_LOG = String.Format(C.R("WebApiService_000179"), ope.OPERATION_LOG, shippingContainerId);
                            }
                        }
                        _unitofWork.DataContext.shipping_operation.AddRange(allocateProcessor.ShppingOperations);
                    }
                    _unitofWork.Commit();

                    allocateProcessor.SendMessageToOMS();
                    dis.AddRange(sds);

                }

                // The container step is skipped in the same case that left details only allocated.
                // Since all lines share one SKU, the last line's Detail stands for all of them.
                if (!IsPartAllPick || !skuairembargo.ContainsKey(true) || !skuairembargo[true].Contains(allocateProcessor.Detail.SKU_ID))
                {
                    //生成后送container
                    if (!string.IsNullOrEmpty(shippingContainerId))
                    {
                        shippingContainerService.SetOptions(shippingOptions);
                        shippingContainerService.SetData(shippingContainerId, customerId, null, null, null, null);
                        shippingContainerService.Attached(dis);
                        // Stock-up rows are re-linked across whole waves: the listed orders lead
                        // to their waves, those waves to all their orders, and rows of those
                        // orders already targeted to the container are updated, passing "N".
                        var OrderIds = stockups.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
                        var waveids = cr.GetQueryableByQuery<wave_detail>(q => OrderIds.Contains(q.SHIPPING_ORDER_ID)).Select(s => s.WAVE_ID).Distinct().ToList();
                        OrderIds = cr.GetQueryableByQuery<wave_detail>(q => waveids.Contains(q.WAVE_ID)).Select(s => s.SHIPPING_ORDER_ID).ToList();
                        List<shipping_stockup_detail> stockupdetails = cr.GetByQuery<shipping_stockup_detail>(s => OrderIds.Contains(s.SHIPPING_ORDER_ID) && s.TO_LPN_ID == shippingContainerId, true);
                        shippingContainerService.UpdateStockupContainer(stockupdetails, shippingContainerService.Order, "N");
                    }
                }
                // This last unit-of-work commit saves the container changes before the database
                // transaction itself commits.
                _unitofWork.Commit();
                transaction.Commit();
                var task = new TaskContext();
                var wh = unity.Resolve<SCM.RoleManage.DTO.WHConfigQueryDTO>();
                // The pallet status job starts only after both commits. It uses the task date, the
                // warehouse id and the non-empty order ids of the lines, with
                // PalletStatusType.United for the container.
                new ScopedTask(() =>
                {
                    PalletStatusService palletStatusService = unity.Resolve<PalletStatusService>();
                    palletStatusService.SetOptions(shippingOptions);
                    palletStatusService.SetData(task.Date, wh.WH_ID, PalletStatusType.United, shippingContainerId, false);
                    DynamicallyBindParameter dbp = new DynamicallyBindParameter();
                    dbp.SetValue("SHIPPING_ORDER_ID", stockups.Where(p => !string.IsNullOrEmpty(p.SHIPPING_ORDER_ID)).Select(p => p.SHIPPING_ORDER_ID).ToArray());
                    palletStatusService.SetParameter(dbp);
                    palletStatusService.ProduceExc();
                }).Start();
            }
            catch (Exception ex)
            {
                // Reset discards the tracked unit-of-work changes before the rollback, so a
                // failure on any order also undoes orders already committed in this call, and the
                // exception is then rethrown.
                _unitofWork.Reset();
                transaction.Rollback();
                throw ex;
            }
            return Message;
        }

        /// <summary>
        /// Picks the given stock-up lines of a wave (of the order shippingOrderId, when given) through the wave pick
        /// process (IWavePickProcess: SetData, InitPickInfo, StockupPick in its own transaction), as OutboundInfoService
        /// confirms an order's stock-up picks.
        /// </summary>
        public void ShippingWaveStockupPick(string waveId, string customerId, string shippingContainerId, List<ShippingWaveStockupDTO> stockups,
            string pickTolpnId, InventoryRestrictDTO inventoryRestrict, string shippingOrderId, WavePickOptions options = null)
        {
            var process = unity.Resolve<IWavePickProcess>();
            process.Options = options;
            process.SetData(waveId);
            process.InitPickInfo(customerId, shippingContainerId, pickTolpnId, inventoryRestrict);
            // When shippingOrderId is given, only its lines are picked; for example, lines of
            // orders A, A and B with shippingOrderId B pass a single line.
            process.StockupPick(string.IsNullOrEmpty(shippingOrderId) ? stockups : stockups.Where(s => s.SHIPPING_ORDER_ID == shippingOrderId).ToList());
        }

    }
}
