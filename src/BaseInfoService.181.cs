/*
 * Reduces shipping-order line quantities, finds or creates shipping containers from voice-pick
 * callback data, reads serial stock history, and receives returned serials against a receipt. In
 * the batch line reduction, CheckData filters the request first. Each passing line then gets its
 * own transaction in the single-line SplitShippingOrderDetail, which cancels picks as needed and
 * calls SplitShippingOrderDetails to split the line through OutboundDetailPickSplit and refresh
 * the wave. SerialReturnReceiving maps the request's serials, saves them through SaveQrSerialData,
 * and then re-reads the receipt status. Services come from the shared `unity` work context, or
 * from a warehouse-specific context when a warehouse config is given.
 */
using SCM.WMS7.Proxy.ApiDataDTO;
using Microsoft.Extensions.Hosting;
using Quantum.Framework;
using Quantum.Framework.Core.NetCore.Log;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Message.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Receiving;
using SCM.WMS7.Model.Config;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.Outbound;
using SCM.WMS7.Service.Common.Tools;
using SCM.WMS7.Service.Extensions;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WebWorkFlow.Outbound;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 获取容器,并在不存在时创建.如果容器已存在则更新容器的优先级和往TMS传输类型
        /// </summary>
        /// <param name="data">容器信息</param>
        /// <returns></returns>
        private List<shipping_container> FindContainerIfNotExsitCreate(IEnumerable<BelremexVoicePickCallBackDTO> data)
        {
            // Blank box codes are dropped and duplicates collapsed, so each container id below is
            // handled once however many callback rows share it.
            var containerIds = data.Where(c => !string.IsNullOrWhiteSpace(c.BoxCode)).Select(c => c.BoxCode).Distinct().ToList();
            var shippingContainerRepository = unity.Resolve<CrudRepository<shipping_container>>();
            var waveService = unity.Resolve<WaveStockupService>();
            // All containers matching the collected ids are loaded in one query; the loop below
            // only refreshes these or adds to this same list.
            var existingContainers = shippingContainerRepository.GetByQuery(c => containerIds.Contains(c.SHIPPING_CONTAINER_ID), true);
            // When there are no box codes, the list is returned here.
            // Otherwise existing containers are refreshed and missing ones are created below.
            if (containerIds.Count == 0)
            {
                return existingContainers;
            }
            else
            {
                var shippingListRepository = unity.Resolve<CrudRepository<v_shipping_list>>();

                foreach (var item in containerIds)
                {
                    //更新容器的优先级
                    var priority = data.Last(c => c.BoxCode == item).CustomerColor;
                    // Both priority and transport type come from the last callback row carrying
                    // this box code, so later rows override earlier ones.
                    var transportType = data.Last(c => c.BoxCode == item).Transport;
                    if (existingContainers.Any(c => c.SHIPPING_CONTAINER_ID == item))
                    {
                        var container = existingContainers.First(c => c.SHIPPING_CONTAINER_ID == item);
                        // An empty transport type leaves the stored value as it is, while the
                        // priority is always compared and overwritten.
                        if (!string.IsNullOrEmpty(transportType))
                        {
                            container.SCONTAINER_UDF2 = transportType;
                        }

                        if (container.SCONTAINER_UDF1 != priority)
                        {
                            container.SCONTAINER_UDF1 = priority;
                            // Update is called only when the priority differs.
                            shippingContainerRepository.Update(container);
                        }
                        continue;
                    }
                    //按需创建容器
                    var orderId = data.First(c => c.BoxCode == item).Code;
                    // The new container copies warehouse and customer from the shipping list row
                    // of the first callback row's order code for this box.
                    var shipppingListItem = shippingListRepository.Get(c => c.SHIPPING_ORDER_ID == orderId);

                    var shipppingContainerItem = new shipping_container();
                    shipppingContainerItem.WH_ID = shipppingListItem.WH_ID;
                    shipppingContainerItem.SHIPPING_CONTAINER_ID = item;
                    shipppingContainerItem.CUSTOMER_ID = shipppingListItem.CUSTOMER_ID;
                    shipppingContainerItem.CUSTOMER_NAME = shipppingListItem.CUSTOMER_NAME;
                    shipppingContainerItem.CONTAINER_CREATION_MODE = "10";
                    shipppingContainerItem.STATUS = 10;
                    shipppingContainerItem.SCONTAINER_UDF10 = "N";
                    shipppingContainerItem.SCONTAINER_UDF1 = priority;
                    shipppingContainerItem.SCONTAINER_UDF2 = transportType;
                    shipppingContainerItem.PICK_MODE = "30";
                    // Audit fields are filled before insert; the new container is then added to
                    // the returned list and its status set through the wave service.
                    AutoFillModelData(shipppingContainerItem);
                    shippingContainerRepository.Insert(shipppingContainerItem);
                    existingContainers.Add(shipppingContainerItem);
                    waveService.SetContainerStatus(shipppingContainerItem);
                }
            }
            return existingContainers;
        }
		/// <summary>
        /// 使用新框架分页查询库存流水表
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<SCM.Configration.DTO.Query.TtLfInvSerialQueryDTO> SearchTtinvSerialList(SearchParameters seachParameters)
        {
            List<SCM.Configration.DTO.Query.TtLfInvSerialQueryDTO> currentPage = new List<SCM.Configration.DTO.Query.TtLfInvSerialQueryDTO>();
            // The page size is forced large so the whole result comes back as one page for the
            // grouping below.
            seachParameters.PageInfo.PageSize = 99999;
            currentPage = SCMConfigrationClinet.GetInstance().GetQueryTtLfInvSerial(seachParameters);
            var group = currentPage.GroupBy(d => d.SERIAL_NO);
            // Only each serial's newest rows are kept: rows at T1 and T2 (T2 later) for one
            // SERIAL_NO return only the T2 row, and rows tied at the newest time are all returned.
            return currentPage.Where(d => d.CREATED_DATE == group.First(g => g.Key == d.SERIAL_NO).Max(d1 => d1.CREATED_DATE)).ToList();
        }
        /// <summary>
        /// 序列号退货入库处理
        /// </summary>
        /// <param name="asnid"></param>
        /// <param name="skuid"></param>
        /// <param name="qty"></param>
        /// <param name="errmsg"></param>
        /// <param name="receivingDto"></param>
        /// <returns></returns>
        public ReceivingResult SerialReturnReceiving(string asnid, string skuid, decimal qty, SerialReturnReceivingDto receivingDto, SCM.RoleManage.DTO.WHConfigQueryDTO wh, ref string errmsg, List<string> userids=null, bool IsReturnSkuReceivingInfo = false)
        {
            var result = new ReceivingResult();
            result.ReceiptID = asnid;
            IWmsWorkContext currentunity = null;
            // Without a warehouse config the service's own context is used; otherwise a context is
            // built from wh, which GetUnityContainer may change through ref.
            if (wh == null)
            {
                currentunity = unity;
            }
            else
            {
                currentunity = UnityTool.GetUnityContainer(ref wh);
            }
            CrudRepositoryBase repository = currentunity.Resolve<CrudRepositoryBase>();
            receipt receiptInfo = repository.GetByID<receipt>(asnid);
            // Each mapped serial gets status 10 and the receipt's id and owner, and the given SKU
            // and target LPN overwrite whatever the DTO held.
            var usedInvSerialLit = WmsAutoMapper.Mapper.Map<List<SCM.Configration.DTO.Query.TtLfInvSerialQueryDTO>, List<inv_serial>>(receivingDto.ttLfInvSerialList, new List<inv_serial>());
            usedInvSerialLit.ForEach(s =>
            {
                s.SERIAL_STATUS = 10;
                s.RECEIPT_ID = asnid;
                s.OWNER_ID = receiptInfo.OWNER_ID;
                s.SKU_ID = skuid;
                s.LPN_ID = receivingDto.tolpnid;

                // Carton number, lot attribute 4 and case id are replaced only when the request's
                // values are non-empty; the case id also takes the carton number.
                s.CARTON_NUMBER = !string.IsNullOrEmpty(receivingDto.ttfInvSerial.CartonNumber) ? receivingDto.ttfInvSerial.CartonNumber : s.CARTON_NUMBER;
                s.LOT_ATTR04 = !string.IsNullOrEmpty(receivingDto.ttfInvSerial.LotAttr4) ? receivingDto.ttfInvSerial.LotAttr4 : s.LOT_ATTR04;
                s.CASE_ID = !string.IsNullOrEmpty(receivingDto.ttfInvSerial.CartonNumber) ? receivingDto.ttfInvSerial.CartonNumber : s.CASE_ID;
            });
            // Serials are stored with receipt-serial status 30.
            SaveQrSerialData(usedInvSerialLit, wh, 30);
            // The receipt is read again after the save so the returned status reflects any change
            // the save caused.
            var receiptInfo2 = repository.GetByID<receipt>(asnid);
            result.Status = receiptInfo2.RECEIPT_STATUS_SC.ToString();
            var keyvalue = CommonMethod.GetSysCodeDictonary("ReceiptStatus", currentunity);
            // The status code is translated through the ReceiptStatus dictionary; when the
            // dictionary is null the raw code is returned.
            result.ChnStatus = keyvalue != null ? keyvalue[receiptInfo2.RECEIPT_STATUS_SC.ToString()] : receiptInfo2.RECEIPT_STATUS_SC.ToString();
            return result;
        }
        public BatchResult SplitShippingOrderDetail(List<SplitShippingDetails> SplitShippingDetailses, string userID)
        {
            // Lines rejected by CheckData are added to this result as failures before any line is
            // processed.
            var result = new BatchResult() { Result = new List<BatchDealResult>() };
            var checkedData = CheckData(SplitShippingDetailses, result);
            foreach (var item in checkedData)
            {
                try
                {
                    // The amount removed is the order quantity minus the request's SubtractQty:
                    // ORDER_QTY 10 with a request value 3 removes 7. A null ORDER_QTY throws here
                    // and is recorded as a failure below.
                    var SubtractQty =
                        item.ORDER_QTY.Value - SplitShippingDetailses.First(c => c.ShippingOrderId == item.SHIPPING_ORDER_ID && c.LineId == item.LINE_ID).SubtractQty;
                    var res = SplitShippingOrderDetail(item, SubtractQty.GetValueOrDefault(), userID);
                    result.Result.Add(res);

                    // An exception from the operation log is only logged, so a line already
                    // reported as successful stays successful.
                    try
                    {
                        unity.Resolve<OutboundInfoService>().ShippingOrderOperationNew(item.SHIPPING_ORDER_ID, "OutboundInfoService_000032",
                                    string.Empty, "OutboundInfoService_000316", "SHIPPING_ORDER");
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogDebug(ex.Message);
                    }
                }
                catch (Exception ex)
                {
                    // A failed split adds a failure entry instead of the success entry, and the
                    // loop continues with the next line.
                    result.Result.Add(new BatchDealResult
                    {
                        Id = item.SHIPPING_ORDER_ID,
                        Type = false,
                        Message = ex.Message,
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// 修改出库单明细，如果当前明细已经拣货则处理拣货单状态
        /// </summary>
        /// <param name="orderDetail"></param>
        /// <param name="SubtractQty">减少的數量</param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public BatchDealResult SplitShippingOrderDetail(shipping_order_detail orderDetail, decimal SubtractQty, string userId)
        {
            var result = new BatchDealResult
            {
                Id = orderDetail.SHIPPING_ORDER_ID,
                Type = true,
            };
            var dbContext = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var pickService = new ShippingPickService(unity);
            using (var tran = dbContext.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // These quantities narrow down to what is neither allocated, picked nor
                    // shipped. Example: ORDER 10, ALLOCATED 3, PICKED 2, SHIPPED 1 gives 7, 5,
                    // then 4 free.
                    var WaitingQty = orderDetail.ORDER_QTY - orderDetail.ALLOCATED_QTY;
                    var PickWaitingQty = WaitingQty - orderDetail.PICKED_QTY;
                    var shipppingWaitingQty = PickWaitingQty - orderDetail.SHIPPED_QTY;
                    // Reducing by up to the free quantity (4 above) needs no pick cancellation. If
                    // any quantity is null, the lifted comparison is false and the next branch is
                    // tried.
                    if (SubtractQty <= shipppingWaitingQty)
                    {
                        //出库单拣货明细处理
                        SplitShippingOrderDetails(orderDetail.SHIPPING_ORDER_ID, orderDetail.LINE_ID, SubtractQty, userId);
                    }
                    else if (SubtractQty <= orderDetail.ORDER_QTY - orderDetail.PICKED_QTY - orderDetail.SHIPPED_QTY)
                    {
                        // Above the free quantity but within ORDER − PICKED − SHIPPED (7 above),
                        // only the excess is cancelled from pick work: reducing by 6 cancels 2.
                        var cancelPickQty = SubtractQty - shipppingWaitingQty;
                        //builter级联处理待拣明细数量
                        pickService.ShippOrderCancelPickByIds(orderDetail, false, true, cancelPickQty.GetValueOrDefault());
                        //出库单拣货明细处理
                        SplitShippingOrderDetails(orderDetail.SHIPPING_ORDER_ID, orderDetail.LINE_ID, SubtractQty, userId);
                    }
                    else if (SubtractQty <= orderDetail.ORDER_QTY - orderDetail.SHIPPED_QTY)
                    {
                        var cancelPickQty = SubtractQty - shipppingWaitingQty;
                        // Within ORDER − SHIPPED (9 above), the excess is cancelled with the first
                        // flag set: reducing by 8 cancels 4. A null difference falls back to the
                        // negated ALLOCATED_QTY, or 0 if that is null too.
                        cancelPickQty = cancelPickQty == null ? 0M - orderDetail.ALLOCATED_QTY : cancelPickQty.GetValueOrDefault();
                        //builter级联处理待拣明细数量
                        pickService.ShippOrderCancelPickByIds(orderDetail, true, true, cancelPickQty.GetValueOrDefault());

                        //出库单拣货明细处理
                        SplitShippingOrderDetails(orderDetail.SHIPPING_ORDER_ID, orderDetail.LINE_ID, SubtractQty, userId);
                    }
                    // When no branch matches, nothing is changed, the transaction still commits,
                    // and the line is reported as successful.
                    tran.Commit();
                    return result;
                }
                catch (Exception ex)
                {
                    // A rollback failure is only logged, so the caller still receives the original
                    // exception.
                    try
                    {
                        tran.Rollback();
                    }
                    catch (Exception ext)
                    {
                        LogEx.LogDebug(ext.Message);
                    }
                    throw ex;
                }
            }
        }

        /// <summary>
        /// 拣货单拣货详情处理
        /// </summary>
        /// <param name="shippingOrderId">出库单ID</param>
        /// <param name="lineId"></param>
        /// <param name="SubtractQty"></param>
        /// <param name="userId"></param>
        public void SplitShippingOrderDetails(string shippingOrderId, decimal lineId, decimal SubtractQty, string userId)
        {
            // The order is loaded once and handed to the split service, so both work on the same
            // order object.
            var wmsInterface = new Common.Processor.Outbound.OutboundOrder(unity);
            wmsInterface.Init(shippingOrderId);
            var detailSplitService = unity.Resolve<OutboundDetailPickSplit>();
            detailSplitService.Order = wmsInterface.Order;
            detailSplitService.Init(shippingOrderId, lineId);
            // The order is marked for resync and saved only when Split reports more than zero.
            if (detailSplitService.Split(SubtractQty, userId) > 0)
            {
                detailSplitService.SetResetSyncOrder();
                detailSplitService.UpdateOrder();
            }
            // Wave data is refreshed only for orders whose IS_WAVE flag is "Y".
            if (wmsInterface.Order.IS_WAVE == "Y")
            {
                UpdateWave(shippingOrderId);
            }
        }

        /// <summary>
        /// 判断订单、订单明细状态是否为取消状态，是则验证失败
        /// </summary>
        /// <param name="SplitShippingDetailses"></param>
        /// <returns></returns>
        public List<shipping_order_detail> CheckData(List<SplitShippingDetails> SplitShippingDetailses, BatchResult batchResult)
        {
            CrudRepositoryBase repository = unity.Resolve<CrudRepositoryBase>();
            // The query matches any requested order id with any requested line id, so it may load
            // extra combinations; the loop below pairs each request with its exact order and line.
            var shippingOrderIds = SplitShippingDetailses.Select(c => c.ShippingOrderId);
            var lineIds = SplitShippingDetailses.Select(c => c.LineId).ToList();
            var shippingOrderDetails = repository.GetQueryableByQuery<shipping_order_detail>(c => shippingOrderIds.Contains(c.SHIPPING_ORDER_ID) && lineIds.Contains(c.LINE_ID)).ToList();
            var checkedShippingOrderDetails = new List<shipping_order_detail>();
            foreach (var item in SplitShippingDetailses)
            {
                // A duplicated request line finds the same detail and adds it to the result again.
                var tmpItem = shippingOrderDetails.FirstOrDefault(c => c.SHIPPING_ORDER_ID == item.ShippingOrderId && c.LINE_ID == item.LineId);
                if (tmpItem == null)
                {
                    batchResult.Result.Add(new BatchDealResult
                    {
                        Type = false,
                        Id = item.ShippingOrderId,
                        Message = "未查询到该记录".R()
                    });
                    continue;
                }
                else if (tmpItem.ORDER_STATUS_SC == CommonStatus.Closed)
                {
                    batchResult.Result.Add(new BatchDealResult
                    {
                        Type = false,
                        Id = item.ShippingOrderId,
                        Message = "该明细已关闭,不能操作".R()
                    });
                    continue;
                }
                else if (tmpItem.ORDER_STATUS_SC == OrderStatus.Allocated)
                {
                    batchResult.Result.Add(new BatchDealResult
                    {
                        Type = false,
                        Id = item.ShippingOrderId,
                        Message = "该明细为分配状态,不能操作".R()
                    });
                    continue;
                }
                else
                {
                    // The line passes when the reduction (ORDER − request value) does not exceed
                    // the unshipped quantity. ORDER 10 and SHIPPED 4 with request 3 needs 7 > 6
                    // and fails; request 5 needs 5 and passes. A null quantity makes the
                    // comparison false, so the line passes.
                    var changedQty = tmpItem.ORDER_QTY - tmpItem.SHIPPED_QTY;
                    var maxQty = tmpItem.ORDER_QTY - item.SubtractQty;
                    if (changedQty < maxQty)
                    {
                        batchResult.Result.Add(new BatchDealResult
                        {
                            Type = false,
                            Id = item.ShippingOrderId,
                            Message = string.Format("可修改量{0}不足(取消量{1}>订单数量{2}-发货量{3})", changedQty, maxQty, tmpItem.ORDER_QTY, item.SubtractQty).R()
                        });
                        continue;
                    }
                    checkedShippingOrderDetails.Add(tmpItem);
                }
            }
            return checkedShippingOrderDetails;
        }

        /// <summary>
        /// Saves returned serials read from QR codes: each enters serial stock (inv_serial, in the
        /// warehouse, a new SERIAL_GUID when it has none) and is recorded as a receipt serial history
        /// row of its receipt with the given receipt-serial status (30: received); commits.
        /// </summary>
        private void SaveQrSerialData(List<inv_serial> serials, SCM.RoleManage.DTO.WHConfigQueryDTO wh, int receiptSerialStatus)
        {
            // Serial stock and history rows take the warehouse id resolved from this context.
            var work = UnityTool.GetUnityContainer(ref wh);
            var whId = CommonMethod.GetWhGid(work);
            serials.ForEach(s =>
            {
                s.WH_ID = whId;
                // An existing SERIAL_GUID is kept; only serials without one get a new GUID.
                s.SERIAL_GUID = string.IsNullOrEmpty(s.SERIAL_GUID) ? Quantum.FrameWorkCore.Other.GuidTool.Next() : s.SERIAL_GUID;
                CommonMethod.AutoFillModelData(s, work);
            });
            // Histories are mapped after the serials are filled, so they carry the same GUIDs and
            // audit fields.
            var histories = WmsAutoMapper.Mapper.Map<List<inv_serial>, List<receipt_serial_detail_history>>(serials);
            histories.ForEach(h => { h.WH_ID = whId; h.RECEIPT_SERIAL_STATUS = receiptSerialStatus; });
            var crud = work.Resolve<CrudRepositoryBase>();
            // Serials are inserted before their histories, and both batches are committed by the
            // single Commit call that follows.
            crud.BatchInsert(serials.ToArray());
            crud.BatchInsert(histories.ToArray());
            work.Resolve<UnitOfWork<scmwmsContext>>().Commit(true);
        }
    }
}
