/*
 * Handles voice-picking reports sent against a shipping container. DoPickDone first drops records
 * that already produced picks and checks the container. It then loads the open stock-up lines
 * bound to that container and spends each record's quantity across them, order by order,
 * committing each order before the next. Each generated pick line carries the voice record ID in
 * DROP_ID, which is how both the duplicate check and DoCancel find those picks again. The other
 * handlers only log the records, cancel their picks or move the container to picked, and
 * DoPickDone returns the distinct wave IDs of the orders it touched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Warehouse;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using Quantum.Framework.AopEx;
using Quantum.Applications;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.VO;
using SCM.Contract.WMS7.QueryVO;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.SKUDateEvent;
using SCM.WMS7.Service.Common.ModelProcessor;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.DTO;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region PDA
        /// <summary>
        /// 拣货交货（并托）
        /// 订单分配拣货信息=》订单匹配扫描库存分配信息=》更新拣货信息
        /// </summary>
        private List<string> DoPickDone(List<PickByVoiceDTO> data, string code)
        {
            //排除已经拣货扫描的记录
            var voiceIds = data.Select(d => d.ID).ToList();
            // A voice record counts as already picked when any pick line carries its ID in
            // DROP_ID; DoPickDone stamps that below, so a resent report is not picked a second
            // time.
            var detail0 = unity.Resolve<CrudRepository<shipping_pick_detail>>().GetByQuery(p=>voiceIds.Contains(p.DROP_ID));
            if (detail0 != null && detail0.Any())
            {
                var pickDropIds = detail0.Select(p => p.DROP_ID).ToList();
                var removePickList = data.FindAll(d => pickDropIds.Contains(d.ID));
                LogEx.LogBusiness(C.R("WebApiService_000340:") + JsonConvert.JsonSerializer(detail0));
                LogEx.LogBusiness(C.R("WebApiService_000341:") + JsonConvert.JsonSerializer(removePickList));
                data.RemoveAll(removePickList);
            }
            // When every record was already picked, the method returns an empty list without
            // checking or touching the container.
            if (!data.Any())
                return new List<string>();

            //拣货处理 根据拣货回传的下架信息 自动分配同库位库存并生成拣货信息
            var skuService = unity.Resolve<IService.ISkuService>();
            var stockupRepository = unity.Resolve<CrudRepository<shipping_stockup_detail>>();
            var waveDetailRepository = unity.Resolve<CrudRepository<wave_detail>>();
            unity.Resolve<CrudRepository<pack_detail>>();
            var container = unity.Resolve<CrudRepository<shipping_container>>();
            var allocationProcesor = unity.Resolve<AllocationProcessor>();
            var pickProcessor = unity.Resolve<PickProcessor>();
            var stockupProcessor = unity.Resolve<StockupProcessor>();
            var shippingContainerService = unity.Resolve<ShippingContainerService>();
            // The distinct locations and SKUs only narrow the stock-up query below; the exact
            // location and SKU pair is matched per record in the loop.
            var locList = data.Select(p => p.LocCode).Distinct().ToList();
            var skuIds = data.Select(p => p.ProCode).Distinct().ToList();
            var statusList = new List<int>() { OrderStockupStatus.PartStockup, OrderStockupStatus.New };
            // code is the shipping container ID; a missing container, or one not in New or
            // PartPick status, stops the whole report before anything is changed.
            var containerEntity = container.Get(p => p.SHIPPING_CONTAINER_ID == code);
            if (containerEntity == null)
            {
                throw new BusinessException(string.Format(C.R("WebApiService_000342"), code, JsonConvert.JsonSerializer(data)));
            }
            var containerStatusList = new List<int?>() { ShippingContainerStatus.New, ShippingContainerStatus.PartPick };
            if (!containerStatusList.Contains(containerEntity.STATUS))
            {
                LogEx.LogBusiness(string.Format(C.R("WebApiService_000343"), containerEntity.SHIPPING_CONTAINER_ID, JsonConvert.JsonSerializer(data)));
                throw new BusinessException(string.Format("{0}," + C.R("WebApiService_000344"), containerEntity.SHIPPING_CONTAINER_ID));

            }
            // Candidates are stock-up lines with quantity still left to pick (STOCKUP_QTY >
            // PICKED_QTY), targeted at this container through TO_LPN_ID, and in New or PartStockup
            // status; finding none is an error.
            var stockupDetails = stockupRepository.GetByQuery(p => p.STOCKUP_QTY > p.PICKED_QTY && p.TO_LPN_ID == code && locList.Contains(p.LOC) && statusList.Contains(p.STOCKUP_STATUS_SC) && skuIds.Contains(p.SKU_ID), true, false);
            if (stockupDetails == null || !stockupDetails.Any())
            {
                throw new BusinessException(string.Format(C.R("WebApiService_000345"), code, JsonConvert.JsonSerializer(data)));
            }
            var ownerIds = stockupDetails.Select(p => p.PACK_ID).Distinct().ToList();
            // first is set back to true after every record that matched stock-up lines, so the
            // pack multiplication below applies to each such record.
            bool first = true;
            var shippingOrderOptions = new ShippingOrderOptions() { IsNotReloadDetail = true };

            // The pick processor skips its status checks and leaves the wave alone; both settings
            // are applied again for every order line below.
            pickProcessor.IgnoreStatus();
            pickProcessor.UpdateWave = false;
            var orderIDList = new List<string>();
            foreach (var pickItem in data)
            {
                decimal needQty = (decimal)pickItem.QtyReal;
                // A record whose location and SKU match no candidate line is skipped without
                // error.
                var details = stockupDetails.Where(o => o.LOC == pickItem.LocCode && o.SKU_ID == pickItem.ProCode).ToList();
                if (details != null && details.Any())
                {
                    if (first)
                    {
                        // The reported quantity is treated as a pack count: QtyReal 2 with PackQty
                        // 12 gives needQty 24. A null PackQty gives 0, so that record consumes no
                        // stock-up line.
                        needQty = (needQty * pickItem.PackQty) ?? 0;
                        first = false;
                    }
                    // The SKU rule is looked up with the owner of the first matching line.
                    // PICK_UDF1 gets one label when the rule's PALLET_QTY equals the unit
                    // quantity, and the other label otherwise, including when no rule is found.
                    var skuInfo = skuService.GetValidRule(details[0].OWNER_ID, pickItem.ProCode);
                    string UDF1 = skuInfo?.PALLET_QTY == needQty ? C.R("WebApiService_000175") : C.R("WebApiService_000176");
                    var pickDetails = new List<shipping_pick_detail>();
                    // Matching lines are worked order by order, and within an order by order line;
                    // needQty is shared by all of them and falls as lines are consumed.
                    foreach (var order in details.GroupBy(g => g.SHIPPING_ORDER_ID))
                    {
                        decimal pickQty = 0;
                        decimal stockupQty = 0;
                        var order_id = order.Key;
                        var pickd = new List<shipping_pick_detail>();
                        foreach (var idList in order.GroupBy(g => new { g.SHIPPING_ORDER_ID, g.ORDER_LINE_ID }))
                        {
                            var stockupList = idList.ToList();
                            var stockupDTOs = new List<ShippingWaveStockupDTO>();
                            foreach (var l in stockupList)
                            {
                                if (needQty == 0) break;
                                // Each stock-up line gives at most its remaining quantity. With
                                // needQty 24 and lines with 10 and 20 left, the first gives 10
                                // (needQty 14) and the second gives 14 (needQty 0).
                                decimal qty = CommonMethod.GetDecValue((l.STOCKUP_QTY - l.PICKED_QTY));
                                if (qty >= needQty)
                                {
                                    qty = needQty;
                                    needQty = 0;
                                }
                                else
                                {
                                    needQty -= qty;
                                }
                                stockupDTOs.Add(new ShippingWaveStockupDTO()
                                {
                                    OWNER_ID = l.OWNER_ID,
                                    SHIPPING_ORDER_ID = l.SHIPPING_ORDER_ID,
                                    LINE_ID = l.LINE_ID,
                                    ORDER_LINE_ID = l.ORDER_LINE_ID.Value,
                                    SKU_ID = l.SKU_ID,
                                    PICKED_QTY = qty,
                                    IsPLU = false,
                                    LOC = l.LOC,
                                    LPN_ID = l.LPN_ID
                                });
                            }
                            // The allocation processor is loaded with this one order line; its
                            // Detail then feeds the stock-up processor, which turns the planned
                            // quantities into pick lines.
                            allocationProcesor.SetProcessData(idList.Key.SHIPPING_ORDER_ID, idList.Key.ORDER_LINE_ID.Value, null,true, true, true, false, false, false);
                            allocationProcesor.SetOptions(shippingOrderOptions);
                            stockupProcessor.SetProcessData(allocationProcesor.Detail, true, true, null, true);
                            var pickDetailsByAllocation = stockupProcessor.GeneratePickDetail(stockupDTOs);
                            //添加拣货UDF1
                            if (!string.IsNullOrEmpty(UDF1))
                            {
                                foreach (var pickDetail in pickDetailsByAllocation)
                                {
                                    pickDetail.PICK_UDF1 = UDF1;
                                }
                            }

                            foreach (var pickDetailQueryDTO in pickDetailsByAllocation)
                            {
                                // DROP_ID links each new pick line to its voice record; the
                                // duplicate check at the top and DoCancel both rely on it.
                                pickDetailQueryDTO.DROP_ID = pickItem.ID;
                            }
                            // 1、生成分配信息
                            allocationProcesor.ManualExceute(pickDetailsByAllocation);

                            // pickQty totals the allocated quantity over the order's lines for
                            // UpdateOrderInfo after the line loop.
                            pickQty += allocationProcesor.PickDetails.Sum(s => s.ALLOCATED_QTY) ?? 0;

                            pickd.AddRange(allocationProcesor.PickDetails);
                            pickProcessor.UpdateWave = false;
                            pickProcessor.HasStockup = false;
                            // 2、拣货
                            pickProcessor.IgnoreStatus();
                            // Picking runs on the order and detail held by the allocation
                            // processor, so it has to follow the allocation's ManualExceute.
                            pickProcessor.SetProcessData(allocationProcesor.Order, allocationProcesor.Detail, null, true, false, true, false, true, false);

                            pickProcessor.ManualExceute(allocationProcesor.PickDetails);

                            var stockpQty = pickProcessor.PickDetails.Sum(s => s.PICKED_QTY) ?? 0;
                            stockupQty += stockpQty;
                            // The stock-up lines are then advanced by the quantity the pick
                            // processor reports as picked, not by the planned DTO quantities.
                            stockupProcessor.SetProcessData(pickProcessor.Detail, null, true, true, true, true, true, true);
                            stockupProcessor.SetStockup(stockupDTOs);
                            stockupProcessor.Exceute(stockpQty);
                            // Once needQty reaches 0, the remaining lines of this order are not
                            // visited; the same check after the commits stops further orders.
                            if (needQty == 0) break;
                        }
                        allocationProcesor.UpdateOrderInfo(pickQty);
                        pickProcessor.UpdateOrderInfo(stockupQty);

                        // Raw SQL collected by either processor is executed before the new pick
                        // lines are added, and all of it goes into this order's commit.
                        if (!string.IsNullOrEmpty(allocationProcesor.ExecSqlStr))
                        {
                            _unitofWork.DataContext.Database.ExecuteSqlRaw(allocationProcesor.ExecSqlStr);
                        }
                        if (!string.IsNullOrEmpty(pickProcessor.ExecSqlStr))
                        {
                            _unitofWork.DataContext.Database.ExecuteSqlRaw(pickProcessor.ExecSqlStr);
                        }
                        _unitofWork.DataContext.shipping_pick_detail.AddRange(pickd);
                        _unitofWork.Commit(true);
                        // Order status is updated only after this order's pick lines are
                        // committed. The processor's operation log entries then get the container
                        // code added and go into a second commit, and only after that is the OMS
                        // message sent.
                        pickProcessor.UpdateOrderStatus();
                        if (pickProcessor.ShppingOperations != null && pickProcessor.ShppingOperations.Any())
                        {
                            foreach (var s in pickProcessor.ShppingOperations)
                            {
                                s.OPERATION_LOG = string.Format(C.R("WebApiService_000347"), s.OPERATION_LOG, code);
                            }
                            _unitofWork.DataContext.shipping_operation.AddRange(pickProcessor.ShppingOperations);
                        }
                        _unitofWork.Commit(true);
                        pickProcessor.SendMessageToOMS();
                        pickDetails.AddRange(pickd);
                        orderIDList.Add(order_id);
                        if (needQty == 0)
                        {
                            break;
                        }
                    }
                    // 5、拣货发货 同时处理箱号信息 
                    shippingContainerService.SetData(code, containerEntity.CUSTOMER_ID);
                    shippingContainerService.SetOptions(shippingOrderOptions);
                    shippingContainerService.Attached(pickDetails);

                    _unitofWork.Commit(true);
                    first = true;
                }
            }
            // Every touched order must belong to a wave. The first order with no wave_detail row
            // raises an error, though the picks above are already committed by then.
            orderIDList = orderIDList.Distinct().ToList();
            var query = waveDetailRepository.GetQueryableByQuery(q => orderIDList.Contains(q.SHIPPING_ORDER_ID), false)
                .Select(s => new { WAVE_ID = s.WAVE_ID, SHIPPING_ORDER_ID = s.SHIPPING_ORDER_ID }).ToList();
            var waveOrderIds = query.Select(s => s.SHIPPING_ORDER_ID).ToList();
            if (orderIDList.Any(o => !waveOrderIds.Contains(o)))
            {
                var orderId = orderIDList.First(o => !waveOrderIds.Contains(o));
                throw new BusinessException(string.Format(C.R("WebApiService_000348"), orderId, JsonConvert.JsonSerializer(data)));
            }
            // Two orders in the same wave yield one wave ID.
            return query.Select(s => s.WAVE_ID).Distinct().ToList();
        }
        #endregion


        /// <summary>
        /// Voice report "Mark": the reported records are only noted for the container; the tree keeps
        /// no mark state on stock-up or pick lines, so they go to the business log.
        /// </summary>
        private void DoPickMark(List<PickByVoiceDTO> data, string code)
        {
            // Only the container code and the serialized records are logged; no entity is read or
            // changed.
            LogEx.LogBusiness(code + ":" + JsonConvert.JsonSerializer(data));
        }

        /// <summary>Voice report "Abolish": the reported records are voided, so the picks made from them are cancelled (DoCancel).</summary>
        private void DoPickAbolish(List<PickByVoiceDTO> data, string code)
        {
            DoCancel(data, code);
        }

        /// <summary>
        /// Voice header "Cancel": the picks made from the reported records (DROP_ID = record ID, as
        /// DoPickDone sets it) are cancelled through the pick processor, per order line.
        /// </summary>
        private void DoCancel(List<PickByVoiceDTO> data, string code)
        {
            var voiceIds = data.Select(d => d.ID).ToList();
            // The matching pick lines may span several orders, and each order line is handled on
            // its own.
            var picks = unity.Resolve<CrudRepository<shipping_pick_detail>>().GetByQuery(p => voiceIds.Contains(p.DROP_ID));
            var pickProcessor = unity.Resolve<PickProcessor>();
            // Pick lines without ORDER_LINE_ID are left untouched, and when no pick line matches,
            // the loop does nothing.
            foreach (var line in picks.Where(p => p.ORDER_LINE_ID.HasValue).GroupBy(p => new { p.SHIPPING_ORDER_ID, p.ORDER_LINE_ID }))
            {
                pickProcessor.SetProcessData(line.Key.SHIPPING_ORDER_ID, line.Key.ORDER_LINE_ID.Value);
                pickProcessor.Cancel(line.ToList());
            }
        }

        /// <summary>Voice header "Complete": the container's picking is finished, so a container still New or part picked becomes picked.</summary>
        private void DoComplete(string code)
        {
            var containerRepo = unity.Resolve<CrudRepository<shipping_container>>();
            var container = containerRepo.Get(p => p.SHIPPING_CONTAINER_ID == code);
            if (container == null)
            {
                // The missing-container message is reused with an empty string where DoPickDone
                // passes the serialized records.
                throw new BusinessException(string.Format(C.R("WebApiService_000342"), code, string.Empty));
            }
            // A container in any other status is left as it is and raises no error, so repeating
            // Complete does not fail.
            if (container.STATUS == ShippingContainerStatus.New || container.STATUS == ShippingContainerStatus.PartPick)
            {
                container.STATUS = ShippingContainerStatus.Pick;
                AutoFillModelData(container);
                containerRepo.Update(container);
            }
        }
    }
}
