/*
 * Keeps a shipping order's header totals in step with one detail line change, and receives one SKU
 * onto one LPN spread across several receipt detail lines. ReceivingBySkuMultiLot checks the LPN
 * and case IDs, then loads the receipt's open lines for the SKU and their lot rows. Inside one
 * database transaction it writes the case rows and splits each received entry's quantity across
 * the lines. Each split goes through ReceivingProcessor, and the putaway details it yields are
 * gathered. It then generates putaway tasks, updates the receipt status and commits, and always
 * queues event-log sending afterwards.
 */
using MySqlConnector;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utilities;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Message;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Result;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 出货业务 
        /// <summary>
        /// 出货单主表统计数据
        /// </summary>
        public void UpdateShippingOrderTotalQTY(Quantum.Framework.IWmsWorkContext unity, shipping_order shippingOrdermodel, shipping_order_detail oldshippingDetailmodel, shipping_order_detail shippingDetailmodel, string operation)
        {
            // Owner setting SYS-10016 decides whether weight and volume totals are maintained;
            // only a VALUE of exactly "Y" turns them on, otherwise only original qty, order qty,
            // case qty and amount change.
            var owner_setting = CacheMethod.GetSetting("SYS-10016", shippingOrdermodel.OWNER_ID, unity);
            // The operation text must be "insert", "update" or "delete"; any other value changes
            // no total but still reaches AutoFillModelData below.
            switch (operation)
            {
                case "insert":
                    // Insert adds the new detail's values onto the header totals.
                    shippingOrdermodel.TOTAL_ORIGINAL_QTY = CommonMethod.GetDecPlus(shippingOrdermodel.TOTAL_ORIGINAL_QTY, shippingDetailmodel.ORIGINAL_QTY);
                    shippingOrdermodel.TOTAL_ORDER_QTY = CommonMethod.GetDecPlus(shippingOrdermodel.TOTAL_ORDER_QTY, shippingDetailmodel.ORDER_QTY);
                    shippingOrdermodel.TOTAL_CASE_QTY = CommonMethod.GetDecPlus(shippingOrdermodel.TOTAL_CASE_QTY, shippingDetailmodel.CASE_QTY);
                    shippingOrdermodel.TOTAL_AMOUNT = CommonMethod.GetDecPlus(shippingOrdermodel.TOTAL_AMOUNT, shippingDetailmodel.TOTAL_AMOUNT);
                    if (owner_setting != null && !string.IsNullOrEmpty(owner_setting.VALUE) && owner_setting.VALUE == "Y")
                    {
                        shippingOrdermodel.TOTAL_GROSS_WGT = CommonMethod.GetDecPlus(shippingOrdermodel.TOTAL_GROSS_WGT, shippingDetailmodel.TOTAL_GROSS_WGT);
                        shippingOrdermodel.TOTAL_NET_WGT = CommonMethod.GetDecPlus(shippingOrdermodel.TOTAL_NET_WGT, shippingDetailmodel.TOTAL_NET_WGT);
                        shippingOrdermodel.TOTAL_VOLUME = CommonMethod.GetDecPlus(shippingOrdermodel.TOTAL_VOLUME, shippingDetailmodel.TOTAL_VOLUME);
                    }
                    break;
                case "update":
                    shippingOrdermodel.TOTAL_ORIGINAL_QTY = CommonMethod.GetDecReduce(shippingOrdermodel.TOTAL_ORIGINAL_QTY, oldshippingDetailmodel.ORIGINAL_QTY);
                    shippingOrdermodel.TOTAL_ORDER_QTY = CommonMethod.GetDecReduce(shippingOrdermodel.TOTAL_ORDER_QTY, oldshippingDetailmodel.ORDER_QTY);
                    shippingOrdermodel.TOTAL_CASE_QTY = CommonMethod.GetDecReduce(shippingOrdermodel.TOTAL_CASE_QTY, oldshippingDetailmodel.CASE_QTY);
                    shippingOrdermodel.TOTAL_AMOUNT = CommonMethod.GetDecReduce(shippingOrdermodel.TOTAL_AMOUNT, oldshippingDetailmodel.TOTAL_AMOUNT);
                    shippingOrdermodel.TOTAL_ORIGINAL_QTY = CommonMethod.GetDecPlus(shippingOrdermodel.TOTAL_ORIGINAL_QTY, shippingDetailmodel.ORIGINAL_QTY);
                    shippingOrdermodel.TOTAL_ORDER_QTY = CommonMethod.GetDecPlus(shippingOrdermodel.TOTAL_ORDER_QTY, shippingDetailmodel.ORDER_QTY);
                    shippingOrdermodel.TOTAL_CASE_QTY = CommonMethod.GetDecPlus(shippingOrdermodel.TOTAL_CASE_QTY, shippingDetailmodel.CASE_QTY);
                    shippingOrdermodel.TOTAL_AMOUNT = CommonMethod.GetDecPlus(shippingOrdermodel.TOTAL_AMOUNT, shippingDetailmodel.TOTAL_AMOUNT);
                    if (owner_setting != null && !string.IsNullOrEmpty(owner_setting.VALUE) && owner_setting.VALUE == "Y")
                    {
                        shippingOrdermodel.TOTAL_GROSS_WGT = CommonMethod.GetDecReduce(shippingOrdermodel.TOTAL_GROSS_WGT, oldshippingDetailmodel.TOTAL_GROSS_WGT);
                        shippingOrdermodel.TOTAL_NET_WGT = CommonMethod.GetDecReduce(shippingOrdermodel.TOTAL_NET_WGT, oldshippingDetailmodel.TOTAL_NET_WGT);
                        shippingOrdermodel.TOTAL_VOLUME = CommonMethod.GetDecReduce(shippingOrdermodel.TOTAL_VOLUME, oldshippingDetailmodel.TOTAL_VOLUME);

                        shippingOrdermodel.TOTAL_GROSS_WGT = CommonMethod.GetDecPlus(shippingOrdermodel.TOTAL_GROSS_WGT, shippingDetailmodel.TOTAL_GROSS_WGT);
                        shippingOrdermodel.TOTAL_NET_WGT = CommonMethod.GetDecPlus(shippingOrdermodel.TOTAL_NET_WGT, shippingDetailmodel.TOTAL_NET_WGT);
                        shippingOrdermodel.TOTAL_VOLUME = CommonMethod.GetDecPlus(shippingOrdermodel.TOTAL_VOLUME, shippingDetailmodel.TOTAL_VOLUME);
                    }
                    break;
                case "delete":
                    // Delete subtracts shippingDetailmodel, not oldshippingDetailmodel, so the
                    // caller passes the removed line in the new-detail argument.
                    shippingOrdermodel.TOTAL_ORIGINAL_QTY = CommonMethod.GetDecReduce(shippingOrdermodel.TOTAL_ORIGINAL_QTY, shippingDetailmodel.ORIGINAL_QTY);
                    shippingOrdermodel.TOTAL_ORDER_QTY = CommonMethod.GetDecReduce(shippingOrdermodel.TOTAL_ORDER_QTY, shippingDetailmodel.ORDER_QTY);
                    shippingOrdermodel.TOTAL_CASE_QTY = CommonMethod.GetDecReduce(shippingOrdermodel.TOTAL_CASE_QTY, shippingDetailmodel.CASE_QTY);
                    shippingOrdermodel.TOTAL_AMOUNT = CommonMethod.GetDecReduce(shippingOrdermodel.TOTAL_AMOUNT, shippingDetailmodel.TOTAL_AMOUNT);
                    if (owner_setting != null && !string.IsNullOrEmpty(owner_setting.VALUE) && owner_setting.VALUE == "Y")
                    {
                        shippingOrdermodel.TOTAL_GROSS_WGT = CommonMethod.GetDecReduce(shippingOrdermodel.TOTAL_GROSS_WGT, shippingDetailmodel.TOTAL_GROSS_WGT);
                        shippingOrdermodel.TOTAL_NET_WGT = CommonMethod.GetDecReduce(shippingOrdermodel.TOTAL_NET_WGT, shippingDetailmodel.TOTAL_NET_WGT);
                        shippingOrdermodel.TOTAL_VOLUME = CommonMethod.GetDecReduce(shippingOrdermodel.TOTAL_VOLUME, shippingDetailmodel.TOTAL_VOLUME);
                    }
                    break;
            }
            // Runs after every branch, including an unmatched operation.
            AutoFillModelData(shippingOrdermodel);
        }

        #endregion


        #region  新收货业务

        /// <summary>
        /// no.30 单个sku多批次收货
        /// 单个LPN收货
        /// </summary>
        public string ReceivingBySkuMultiLot(string receiptId, string skuId, List<ReceiptDetailHistoryEditDTO> receivingInfo, SCM.WMS7.DTO.Api.ReceivingSkuDTO receivingOption, List<string> caseIdList)
        {
            // The first entry's LPN_ID stands for the whole batch; every entry is expected to
            // share one LPN.
            var ReceivingBySkuDTO = receivingInfo.FirstOrDefault();
            // A generated LPN is stored on the option object and copied to every entry, so all
            // splits below land on the same LPN.
            if (receivingOption.AutoGenLpn == true && string.IsNullOrEmpty(ReceivingBySkuDTO.LPN_ID))
            {
                receivingOption.LpnId = GenerateLpnId();
                foreach (var item in receivingInfo)
                {
                    item.LPN_ID = receivingOption.LpnId;
                }
            }
            var lpnId = ReceivingBySkuDTO.LPN_ID;
            if (string.IsNullOrWhiteSpace(lpnId))
            {
                throw new BusinessException(C.R("WebApiService_000396"));
            }
            if (caseIdList == null || !caseIdList.Any())
            {
                throw new BusinessException(C.R("WebApiService_000397"));
            }
            string otherInfo = string.Empty;
            var userInfo = UserContext.GetLoginUser();
            var sessionId = UserContext.GetUserSessionID();
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var repository = unity.Resolve<CrudRepositoryBase>();
            InboundFunction inboundFunction = unity.Resolve<InboundFunction>();
            InboundCommonMethod inboundCommonMethod = unity.Resolve<InboundCommonMethod>();
            ReceivingProcessor receivingProcessor = unity.Resolve<ReceivingProcessor>();
            // The lookup filters on LPN_ID alone, so an LPN with history on any receipt is
            // rejected, not just on this one.
            var isExistLpn = repository.GetByQuery<receipt_detail_history>(q => q.LPN_ID == lpnId, true);
            if (isExistLpn != null && isExistLpn.Any())
            {
                throw new BusinessException(string.Format(C.R("WebApiService_000398"), receiptId, skuId, lpnId));
            }
            // Candidate lines are this receipt's lines for the SKU whose status is at most
            // Received; they are consumed in the order returned.
            var receiptDetailList = repository.GetByQuery<receipt_detail>(o => o.RECEIPT_ID == receiptId && skuId == o.SKU_ID && o.RECEIPT_STATUS_SC <= ReceiptStatus.Received, true);
            if (receiptDetailList.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("WebApiService_000399"), skuId));
            }
            var receiptDetailLineIdList = receiptDetailList.Select(d => d.LINE_ID).ToList();
            // Lot rows for all candidate lines are read once and matched to each line by LINE_ID
            // inside the loop.
            var receiptDetailLotList = repository.GetByQuery<receipt_detail_lot>(l => l.RECEIPT_ID == receiptId && receiptDetailLineIdList.Contains(l.LINE_ID), true);
            // Owner comes from the first candidate line and, with the SKU, selects the sku_rule
            // that supplies shelf life.
            var ownerId = receiptDetailList.FirstOrDefault().OWNER_ID;
            var skuRule = repository.GetByID<sku_rule>(ownerId, skuId);
            var skuQty = receivingInfo.Sum(r => r.RECEIVED_QTY.Value);

            var putawayDetailList = new List<putaway_detail>();
            var lpnDetailList = new List<lpn_detail>();
            // One lpn_detail row is built per case ID, all under the same LPN, each with a new
            // 32-digit hex GUID; a repeated case ID yields a repeated row.
            foreach (var obj in caseIdList)
            {
                var lpnDetail = new lpn_detail();
                lpnDetail.GUID = Guid.NewGuid().ToString("N");
                lpnDetail.LPN_ID = lpnId;
                lpnDetail.CASE_ID = obj;
                AutoFillModelData(lpnDetail);
                lpnDetailList.Add(lpnDetail);
            }
            // Case rows, receiving and putaway work share this transaction, so a failure at any
            // later step also undoes the case rows.
            using (var transaction = uow.DataContext.Database.BeginTransaction())

            {
                try
                {
                    //插入多批次LPN的箱贴信息
                    repository.BatchInsert<lpn_detail>(lpnDetailList.ToArray());
                    foreach (var receiptDetail in receiptDetailList)
                    {

                        // The processor is reset for each receipt line before any split of that
                        // line is executed.
                        receivingProcessor.SetProcessData(receiptDetail, null);
                        receivingProcessor.SetPara(false, null, "手工收货",null);
                        // Only the last candidate line may take more than its remaining quantity,
                        // so leftover received quantity always has a home.
                        var lastDetail = receiptDetailList.LastOrDefault() == receiptDetail;
                        // Remaining capacity of this line: expected minus already received.
                        var undoQty = CommonMethod.GetDecReduce(receiptDetail.EXPECTED_QTY, receiptDetail.RECEIVED_QTY);
                        var lot = receiptDetailLotList.FirstOrDefault(l => l.LINE_ID == receiptDetail.LINE_ID);
                        // Shelf life of zero days falls back to 720 days for the expiry
                        // calculation.
                        var expireDateValue = CommonMethod.GetDecValue(skuRule.SHELF_LIFE_DAYS);
                        expireDateValue = expireDateValue == 0 ? 720 : expireDateValue;
                        foreach (var r in receivingInfo)
                        {
                            // Entries whose quantity earlier lines have already used up are
                            // skipped, because RECEIVED_QTY is reduced below as it is consumed.
                            if (r.RECEIVED_QTY == 0)
                            {
                                continue;
                            }
                            // A full non-last line takes nothing; the entry moves on to the next
                            // line.
                            if (undoQty == 0 && !lastDetail)
                            {
                                continue;
                            }
                            // A mapped copy carries the line-specific fields so the caller's entry
                            // is changed only by the quantity decrement below.
                            var info = WmsAutoMapper.Mapper.Map<ReceiptDetailHistoryEditDTO, ReceiptDetailHistoryEditDTO>(r, new ReceiptDetailHistoryEditDTO());
                            info.OWNER_ID = receiptDetail.OWNER_ID;
                            info.SKU_ID = receiptDetail.SKU_ID;
                            info.SKU_NAME = receiptDetail.SKU_NAME;
                            info.EXPECTED_QTY = receiptDetail.EXPECTED_QTY.GetValueOrDefault();
                            info.PACK_ID = receiptDetail.PACK_ID;
                            info.PACK_QTY = receiptDetail.PACK_QTY;
                            info.UOM_ID = receiptDetail.UOM_ID;
                            info.EA_UOM_ID = receiptDetail.EA_UOM_ID;
                            // Lot attributes come from the first lot row found for this line.
                            info.LOT_ATTR01 = lot.LOT_ATTR01;
                            info.LOT_ATTR02 = lot.LOT_ATTR02;
                            info.LOT_ATTR03 = lot.LOT_ATTR03;
                            info.LOT_ATTR07 = lot.LOT_ATTR07;
                            info.SKU_PROPERTY = lot.SKU_PROPERTY;
                            // Expiry is produce date plus shelf life; e.g. produced on day 0 with
                            // no shelf life set gives expiry on day 720. Without a produce date
                            // the entry's own EXPIRE_DATE is kept.
                            if (info.PRODUCE_DATE.HasValue)
                            {
                                info.EXPIRE_DATE = info.PRODUCE_DATE.Value.AddDays((double)expireDateValue);
                            }
                            info.RECEIPT_ID = receiptDetail.RECEIPT_ID;
                            info.RECEIPT_LINE_ID = receiptDetail.LINE_ID;
                            // Worked split: line A expects 10 with 4 received (capacity 6), last
                            // line B expects 5 with none; an entry of 9 gives A 6 and B 3, while
                            // an entry of 20 gives A 6 and B 14, above B's expected quantity.
                            if (!lastDetail && undoQty <= info.RECEIVED_QTY)
                            {
                                info.RECEIVED_QTY = undoQty;
                            }
                            // Both the entry's remaining quantity and the line's remaining
                            // capacity drop by what this split took, which drives the skips above
                            // for later lines and entries.
                            r.RECEIVED_QTY = r.RECEIVED_QTY - info.RECEIVED_QTY;
                            undoQty = undoQty - info.RECEIVED_QTY.Value;
                            info.LENGTH = receiptDetail.LENGTH;
                            info.WIDTH = receiptDetail.WIDTH;
                            info.HEIGHT = receiptDetail.HEIGHT;
                            // Line dimensions are per unit, so volume and weights are scaled by
                            // the split's quantity.
                            info.VOLUME = receiptDetail.VOLUME * info.RECEIVED_QTY.GetValueOrDefault();
                            info.GROSS_WGT = receiptDetail.GROSS_WGT * info.RECEIVED_QTY.GetValueOrDefault();
                            info.NET_WGT = receiptDetail.NET_WGT * info.RECEIVED_QTY.GetValueOrDefault();
                            // Each split is executed alone, and the putaway details are built from
                            // the processor's Data for that split.
                            receivingProcessor.Exceute(new List<ReceiptDetailHistoryEditDTO>() { info });
                            putawayDetailList.AddRange(inboundFunction.CreatePutawayDetail(receivingProcessor.Data, unity, uow));
                        }
                    }
                    if (putawayDetailList.Count > 0)
                    {
                        // Putaway tasks are generated once for all splits after every line has
                        // been processed.
                        var syncResult = inboundFunction.GeneratePutawayTask(new PutawayTaskInfo { UnityContainer = unity, WH = CommonMethod.GetWh(unity), PutawayDetailList = putawayDetailList, Receipt_Id = receiptId }, false);
                        putawayDetailList.ForEach(p =>
                        {
                            p.PUTAWAY_QTY = 0;
                            p.TRANSACTION_ID = null;
                        });
                        // Every result must report "Y"; the first result's OTHER_INFO is returned,
                        // otherwise the first failure's message aborts and rolls back the whole
                        // receipt.
                        if (syncResult.All(r => r.IS_OK == "Y"))
                        {
                            otherInfo = syncResult.FirstOrDefault().OTHER_INFO;
                        }
                        else
                        {
                            throw new BusinessException(syncResult.FirstOrDefault(r => r.IS_OK == "N").ERROR_MSG);
                        }
                    }
                    // Receipt status is updated inside the transaction so it commits or rolls back
                    // with the receiving rows.
                    inboundCommonMethod.UpdateReceiptStatus(receiptId, ReceiptStep.Receiving, true, userInfo, sessionId, unity);
                    // The unit of work is committed first and the database transaction second;
                    // both are needed for the changes to persist.
                    uow.Commit(true);
                    transaction.Commit();
                    return otherInfo;
                }
                catch (Exception ex)
                {
                    // A failing rollback is only logged, so the original error still reaches the
                    // caller, carried as a BusinessException with its message only.
                    try
                    {
                        transaction.Rollback();
                    }
                    catch (Exception ex1)
                    {
                        LogEx.LogError(ex1.Message);
                    }
                    throw new BusinessException(ex.Message);
                }
                finally
                {
                    // Runs on success and failure alike; the event log is sent on a scoped task
                    // that resolves its own MessageTool from its own container.
                    ScopedTask.Run(taskUnity =>
                    {
                        taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                    });
                }
            }
        }


        #endregion




    }

}
