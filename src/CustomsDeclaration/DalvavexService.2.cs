/*
 * Replaces damaged goods on a shipping order, allocates and picks stock manually for one SKU, and
 * updates an existing order's header and detail extension data. In DamagedReplacement, picks
 * covering the damaged quantity are cancelled newest first. That stock is moved by an inventory
 * move to the "DamagedCargoLoc" location, and replacement stock from one location is then
 * allocated and picked, all under one lock and one final Commit. The private helpers turn the
 * cancelled-pick map (pick to quantity) into move lines and into inventory rows for the move's
 * allocation. UpdateShippingOrder first checks the DTO against the stored order through
 * CheckShippingOrder.
 */
using System;
using System.Linq;
using Autofac;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.ExceptionEx;
using System.Collections.Generic;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using static SCM.WMS7.Model.Nests.ShippingOrderDto;
using System.Linq.Expressions;
using SCM.WMS7.Service.AutoGenNextNum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.DefaultAllocateGenerateDataProcess;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Mail;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.XSyncRoute;
using Quantum.FrameWorkCore.JsonEx;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DalvavexService : BaseService, IDalvavexService
    {
        public void DamagedReplacement(string shippingOrderId, string skuId, string replaceLoc, decimal damagedQty, decimal replaceQty, QueryModel replaceInvFilter)
        {
            // Lock named "Allocate" keyed on the order and SKU, retried up to three times; the
            // using declaration releases it when the method exits, including on exceptions.
            using var key = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Allocate", shippingOrderId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes, skuId, default(string), default(string));
            try
            {
                // The warehouse id is set before Lock so the lock is scoped to the current
                // warehouse.
                key.SetWhId(CommonMethod.GetWhGid(_unity));
                key.Lock();
                // Paired with ResetCommit just before the single Commit below, so the cancel, move
                // and reallocation steps are saved together; an exception before that point skips
                // the Commit.
                _unitOfWorkWrap.ProhibitCommit();

                #region 获取订单和库存相关数据
                cacheOrderRelatedData.Register(shippingOrderId);
                var order = cacheOrderRelatedData.GetOrder();
                order.CheckExists(Tips.NO_DATA);
                var ownerId = order.OWNER_ID;
                
                // Replacement stock must belong to the order's owner and match the SKU and the
                // chosen replacement location.
                var queryInvs = _repo.GetQueryableByQuery<vinventory>(p => p.OWNER_ID == ownerId && p.SKU_ID == skuId && p.LOC == replaceLoc);
                // The caller's extra filter is applied only when it has at least one item.
                if (replaceInvFilter != null && replaceInvFilter.Items.Any())
                {
                    queryInvs = queryInvs.Where(replaceInvFilter);
                }
                var replaceInvs = queryInvs.ToList();
                // 检查换货库存
                replaceInvs.CheckListExists();
                // Throws when the requested replacement exceeds the summed available stock; e.g.
                // available 4 + 6 = 10 with replaceQty 12 fails, while 10 passes.
                CheckQty(replaceInvs.Sum(p => p.AVAILABLE_QTY ?? 0), replaceQty, "补酒数量不能大于可用库存量,请检查!");

                // Only picks that actually hold picked quantity can be cancelled; the damaged
                // quantity is checked against their total in the same way.
                var picks = cacheOrderRelatedData.GetPicks()?.Where(p => p.PICKED_QTY > 0).ToList();
                picks.CheckListExists();
                CheckQty(picks.Sum(p => p.PICKED_QTY ?? 0), damagedQty, "破损数量不能大于拣货量,请检查!");

                // 排序
                picks = picks.OrderByDescending(o => o.CREATED_DATE).ToList();

                #endregion

                #region 准备数据
                // 生成出通知单取消拣货数据
                var cancelPicks = GenerateCancelPicks(picks, damagedQty);
                // 生成移库单
                var invMove = GenerateInvMoveDto(order);
                // Each cancelled pick becomes one move line from its own location, lot, case and
                // LPN to "DamagedCargoLoc".
                var invMoveDetails = GenerateInvMoveDetails(cancelPicks, invMove.MOVE_ID, "DamagedCargoLoc");
                // 生成补充库存
                var allocateInvs = GenerateInvsByPicks(cancelPicks);
                #endregion


                
                // 初始化取消拣货和取消分配处理机
                var options = InitOptions();
                // These two settings override the defaults from InitOptions for this flow only.
                options.IsExecuteDetailTimestamp = false;
                options.ProhibitUpdateOrder = false;
                var pickProcessor = _unity.Resolve<PickProcessor>();
                var allocateProcessor = _unity.Resolve<AllocationProcessor>();
                var invMoveService = _unity.Resolve<InvMoveServiceNew>();
                // Both processors share the same options, and their own commits are disabled so
                // the outer unit of work decides when to save.
                InitProcess(pickProcessor, options);
                InitProcess(allocateProcessor, options);

                #region 取消拣货和取消分配
                
                // 取消拣货
                pickProcessor.SetProcessData(cancelPicks);
                // Picking is cancelled before allocation, using the same cancel map, so each
                // allocation is released only after its pick quantity is gone.
                pickProcessor.Cancel(shippingOrderId);

                // 取消分配
                allocateProcessor.SetProcessData(cancelPicks);
                allocateProcessor.Cancel(shippingOrderId);

                // 生成并确认移库单
                invMoveService.Create(invMove);
                invMoveService.CreateDetails(invMoveDetails);
                // The move is allocated against the rows built from the cancelled picks, so it
                // draws exactly the released quantities from their original positions.
                invMoveService.Allocate(allocateInvs);
                invMoveService.Confirm();

                #endregion

                #region 分配和拣货

                // 获取到未完成分配和拣货的订单明细
                var updateOrderDetails = cacheOrderRelatedData.GetDetails().Where(p => p.ORDER_QTY - p.ALLOCATED_QTY - p.PICKED_QTY - p.SHIPPED_QTY > 0).ToList();
                // New pick details are built for those open lines from the replacement stock,
                // limited to replaceQty.
                var newPicks = allocateProcessor.GenerateShippingPickDetails(updateOrderDetails, replaceInvs, replaceQty);
                allocateProcessor.SetProcessData(newPicks);
                allocateProcessor.Exceute(shippingOrderId);
    
                // 把创建的拣货处理拣货
                pickProcessor.SetProcessData(allocateProcessor.PickDetails);
                // The pick details created by the allocation run are passed straight to picking,
                // so the replacement ends up picked.
                pickProcessor.Exceute(shippingOrderId);

                #endregion

                #region 提交数据保存和记录日志

                _unitOfWorkWrap.ResetCommit();
                _unitOfWorkWrap.Commit();

                // The event log is sent in a background task after the data is committed.
                MultiTaskFactory.RunTask(_unity, taskUnity =>
                {
                    taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                });
                
                #endregion
                
            }
            catch (Exception e)
            {
                // The order id and the serialized exception are logged, and the exception is
                // rethrown unchanged.
                LogEx.LogInfo(("订单" + shippingOrderId + "补酒失败,失败原因:" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(e)).R());
                throw;
            }
        }

        /// <summary>
        /// Allocates and picks pickQty of one SKU from stock chosen by the caller. A generate-data
        /// processor is loaded with the inventory and injected into the pick application service,
        /// which runs the allocation and pick.
        /// </summary>
        public void AllocateToPick(string shippingOrderId, string ownerId, string skuId, decimal pickQty, QueryModel invFilter)
        {
            // 构建生成分配和拣货数据处理机
            var generateProcessor = _unity.Resolve<SCM.WMS7.Service.Common.Processor.DefaultAllocateGenerateDataProcess.DefaultAllocateGenerateDataProcess>();

            // 获取库存并判断
            var queryInvs = _repo.GetQueryableByQuery<vinventory>(p => p.OWNER_ID == ownerId && p.SKU_ID == skuId);
            // Unlike DamagedReplacement, this filter is applied whenever it is non-null, even if
            // it has no items, and no location restriction is added.
            if (invFilter != null)
            {
                queryInvs = queryInvs.Where(invFilter);
            }
            var invs = queryInvs.ToList();
            // Fails when no inventory matches, before any processor work starts.
            invs.CheckListExists();

            // 设置数据和执行
            generateProcessor.Init(shippingOrderId, skuId, pickQty, invs);
            var appService = _unity.Resolve<PickAppService>();
            appService.SetGenerateShippingPickDetailProcess(generateProcessor);
            appService.ManualAllcationAndPick(shippingOrderId, skuId);
        }
        /// <summary>
        /// Builds one inventory row per cancelled pick, copying its position keys (owner, SKU, lot,
        /// location, LPN, case, key lot), with AVAILABLE_QTY set to the cancelled quantity rather
        /// than the pick's full quantity.
        /// </summary>
        private List<vinventory> GenerateInvsByPicks(Dictionary<shipping_pick_detail, decimal> picks)
        {
            var invs = new List<vinventory>();
            foreach (var item in picks)
            {
                var key = item.Key;
                var inv = new vinventory
                              {
                                  OWNER_ID = key.OWNER_ID,
                                  SKU_ID = key.SKU_ID,
                                  LOT = key.LOT,
                                  LOC = key.LOC,
                                  LPN_ID = key.LPN_ID,
                                  CASE_ID = key.CASE_ID,
                                  KEY_LOT = key.KEY_LOT,
                                  AVAILABLE_QTY = item.Value
                              };
                invs.Add(inv);
            }
            return invs;
        }
        /// <summary>
        /// A fresh order-data cache is resolved for each processor, its auto commit is disabled,
        /// and the new order update path is switched on.
        /// </summary>
        private void InitProcess(OutboundFlowAbstratorProcessor processor, ShippingOrderOptions options)
        {
            var cacheOrderData = _unity.Resolve<CacheShippingOrderRelatedData>();
            processor.DisabledAutoCommit();
            processor.SetRelatedData(cacheOrderData);
            processor.SetOptions(options);
            processor.IsUsedNewUpdateOrder = true;
        }
        private ShippingOrderOptions InitOptions()
        {
            // Defaults: details are not reloaded, order updates are prohibited and detail
            // timestamps are executed; DamagedReplacement overrides the last two.
            return new ShippingOrderOptions { IsNotReloadDetail = true, ProhibitUpdateOrder = true, IsExecuteDetailTimestamp = true, IsAutoCalcHasStockup = true, IsNoUsingSqlUpdatePick = true};
        }
        /// <summary>
        /// Takes quantity from the picks in list order until the damaged quantity is used up; e.g.
        /// picks of 5, 3 and 4 with damagedQty 6 give {first: 5, second: 1}, and the third pick is
        /// never reached.
        /// </summary>
        private Dictionary<shipping_pick_detail, decimal> GenerateCancelPicks(List<shipping_pick_detail> picks, decimal damagedQty)
        {
            var cancelPicks = new Dictionary<shipping_pick_detail, decimal>();
            foreach (var item in picks)
            {
                var qty = Math.Min(item.PICKED_QTY ?? 0, damagedQty);
                cancelPicks.Add(item, qty);
                damagedQty -= qty;
                // Stops at the first pick that brings the remainder to zero or below; with
                // damagedQty 0 the first pick is still added with quantity 0.
                if (damagedQty <= 0)
                {
                    break;
                }
            }
            return cancelPicks;
        }

        /// <summary>
        /// Produces one move line per cancelled pick, with LINE_ID numbered from 1 in dictionary
        /// order. Only the location changes: the target case and LPN are the pick's own.
        /// </summary>
        public List<InvMoveDetailEditDTO> GenerateInvMoveDetails(Dictionary<shipping_pick_detail, decimal> picks, string moveId, string toLoc)
        {
            var invMoveDetails = new List<InvMoveDetailEditDTO>();
            var lineId = 1;
            foreach (var item in picks)
            {
                var pick = item.Key;
                var invMoveDetail = new InvMoveDetailEditDTO
                                        {
                                            WH_ID = pick.WH_ID,
                                            MOVE_ID = moveId,
                                            MOVE_STATUS_SC = InvMoveStatus.New,
                                            OWNER_ID = pick.OWNER_ID,
                                            SKU_OWNER_ID = pick.SKU_OWNER_ID,
                                            KEY_LOT = pick.KEY_LOT,
                                            SKU_ID = pick.SKU_ID,
                                            SKU_NAME = pick.SKU_NAME,
                                            MOVE_QTY = item.Value,
                                            LOT = pick.LOT,
                                            LOC = pick.LOC,
                                            CASE_ID = pick.CASE_ID,
                                            LPN_ID = pick.LPN_ID,
                                            TO_LOC = toLoc,
                                            TO_CASE_ID = pick.CASE_ID,
                                            TO_LPN_ID = pick.LPN_ID,
                                            LINE_ID = lineId
                                        };
                invMoveDetails.Add(invMoveDetail);
                lineId++;
            }
            return invMoveDetails;
        }

        /// <summary>
        /// The move number comes from the "INV_MOVE" sequence, and both external ids point back to
        /// the shipping order so the move can be traced to it.
        /// </summary>
        private InvMoveEditDTO GenerateInvMoveDto(shipping_order order)
        {
            var nextNumService = _unity.Resolve<NextNumGenService>();
            var invMove = new InvMoveEditDTO
                              {
                                  WH_ID = order.WH_ID,
                                  OWNER_ID = order.OWNER_ID,
                                  SKU_OWNER_ID = order.SKU_OWNER_ID,
                                  MOVE_ID = nextNumService.GenNextNumStr("INV_MOVE"),
                                  EXTERNAL_MOVE_ID = order.SHIPPING_ORDER_ID,
                                  EXTERNAL_MOVE_ID2 = order.EXTERNAL_ORDER_ID,
                                  MOVE_STATUS_SC = InvMoveStatus.New,
                                  MOVE_MODE_SC = "RFMove",
                                  MOVE_TYPE_SC = "Normal",
                                  MOVE_REASON_SC = "Optimize",
                                  MOVE_DATE = DateTime.Now
                              };
            // AutoFillModelData fills the remaining common fields before the DTO is returned.
            AutoFillModelData(invMove);
            return invMove;
        }

        /// <summary>
        /// Throws when qty2 is greater than qty1; equal values pass. A null tip is turned into an
        /// empty message.
        /// </summary>
        private void CheckQty(decimal qty1, decimal qty2, string tips = "")
        {
            if (qty2 > qty1)
            {
                throw new BusinessException((tips ?? "").R());
            }
        }
        
        /// <summary>
        /// Only the order id and the stored order's existence are required. Each other field is
        /// compared only when the DTO supplies it: non-empty strings, a set CLOSED_DATE, or a
        /// SKU_COUNT above zero.
        /// </summary>
        private void CheckShippingOrder(ShippingOrderEditDTO order, shipping_order targetOrder)
        {
            if (string.IsNullOrEmpty(order.SHIPPING_ORDER_ID))
            {
                throw new BusinessException("OutboundInfoService_000329".R());
            }
            if (targetOrder == null)
            {
                throw new BusinessException(string.Format("OutboundInfoService_000330".R(), order.SHIPPING_ORDER_ID));
            }
            if (!string.IsNullOrEmpty(order.ORDER_STATUS_SC) && order.ORDER_STATUS_SC != targetOrder.ORDER_STATUS_SC.ToString())
            {
                throw new BusinessException("OutboundInfoService_000332".R());
            }
            if (!string.IsNullOrEmpty(order.OWNER_ID) && order.OWNER_ID != targetOrder.OWNER_ID)
            {
                throw new BusinessException("OutboundInfoService_000333".R());
            }
            if (!string.IsNullOrEmpty(order.ORDER_FROM_SC) && order.ORDER_FROM_SC != targetOrder.ORDER_FROM_SC)
            {
                throw new BusinessException("OutboundInfoService_000334".R());
            }
            if (!string.IsNullOrEmpty(order.ORDER_TYPE_SC) && order.ORDER_TYPE_SC != targetOrder.ORDER_TYPE_SC)
            {
                throw new BusinessException("OutboundInfoService_000335".R());
            }
            // A null nullable date turns into an empty string, so an unset CLOSED_DATE skips this
            // check.
            if (!string.IsNullOrEmpty(order.CLOSED_DATE.ToString()) && order.CLOSED_DATE != targetOrder.CLOSED_DATE)
            {
                throw new BusinessException("OutboundInfoService_000336".R());
            }
            if (order.SKU_COUNT > 0 && order.SKU_COUNT != targetOrder.SKU_COUNT)
            {
                throw new BusinessException("OutboundInfoService_000337".R());
            }
        }
        /// <summary>
        /// Validates the DTO against the stored order, then copies DTO values onto the order's udf,
        /// transport and partner records and onto detail udf and lot rows; the detail rows
        /// themselves are not changed.
        /// </summary>
        public void UpdateShippingOrder(ShippingOrderEditDTO orderDto)
        {
            var data = _unity.Resolve<ShippingOrderRelatedData>();
            var shippingOrderId = orderDto.SHIPPING_ORDER_ID;
            data.Register(shippingOrderId);
            var order = data.GetOrder();
            CheckShippingOrder(orderDto,order);
            var udf = data.GetUdf();
            var transport = data.GetTransport();
            var parter = data.GetParter();

            // The records are tracked before the mapping below, so the changes it makes are picked
            // up by the Commit at the end.
            _unitOfWorkWrap.Tracking(order);
            _unitOfWorkWrap.Tracking(udf);
            _unitOfWorkWrap.Tracking(transport);
            _unitOfWorkWrap.Tracking(parter);

            SCM.WMS7.DTO.AutoMapper.Extend(udf, orderDto);
            SCM.WMS7.DTO.AutoMapper.Extend(transport, orderDto);
            SCM.WMS7.DTO.AutoMapper.Extend(parter, orderDto);
            // An empty waybill in the DTO leaves the stored one unchanged.
            if (!string.IsNullOrEmpty(orderDto.WAYBILL_NO))
            {
                order.WAYBILL_NO = orderDto.WAYBILL_NO;
            }

            var details = data.GetDetails();
            var udfs = data.GetDetailUdfs();
            var lots = data.GetDetailLots();
            if (orderDto?.ShippingOrderDetailList != null && orderDto.ShippingOrderDetailList.Any())
            {
                decimal lineId = 0;
                // DTO lines are grouped by SKU, and only the first line of each group is used; it
                // is applied to every stored detail of that SKU.
                foreach (var skuKey in orderDto?.ShippingOrderDetailList?.GroupBy(n => n.SKU_ID))
                {
                    var newDetail = skuKey.FirstOrDefault();
                    var oldDetails = details.Where(n => n.SKU_ID == skuKey.Key).ToList();
                    var lineIds = oldDetails?.Select(n => n.LINE_ID).ToList();
                    foreach (var detailUdf in udfs.Where(n => lineIds.Contains(n.LINE_ID)))
                    {
                        // LINE_ID is saved and restored around the mapping so the row keeps its
                        // own line even if the DTO carries a different one.
                        lineId = detailUdf.LINE_ID;
                        SCM.WMS7.DTO.AutoMapper.Extend(detailUdf, newDetail);
                        detailUdf.LINE_ID = lineId;
                    }

                    // Lot attributes are overwritten only while the order is still New.
                    if (order.ORDER_STATUS_SC == OrderStatus.New)
                    {
                        foreach (var lot in lots.Where(n => lineIds.Contains(n.LINE_ID)))
                        {
                            lineId = lot.LINE_ID;
                            SCM.WMS7.DTO.AutoMapper.Extend(lot, newDetail);
                            lot.LINE_ID = lineId;
                        }
                    }
                }
            }
            _unitOfWorkWrap.Commit();
        }
    }
}
