/*
 * Distributes a receipt line's quantity to outbound orders inside one database transaction and
 * reports the outcome as a single sync result. Rows with a positive distribute quantity are split
 * by whether they name a shipping container. Rows with a container are confirmed at the picked
 * step and then picked into their containers. Rows without one are confirmed at the allocated
 * step. Failures inside the transaction are rolled back and returned as an "N" result instead of
 * being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkEx.Utils;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.DC;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Result.Outbound;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Ancillary.Rows;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 入库服务
    /// </summary>
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        /// <summary>
        /// 仅分发
        /// </summary>
        /// <param name="id"></param>
        /// <param name="lineId"></param>
        /// <param name="details"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public List<SyncResult> DistributeOnly(string id, decimal lineId, List<DistributeDetailQueryDTO> details, IWmsWorkContext unity)
        {
            // Null or empty details return an empty list, so the caller gets no result row at all
            // rather than a "Y" or "N" row.
            var result = new List<SyncResult>();
            if (details == null || details.Count == 0)
            {
                return result;
            }
            // Rows with zero or negative quantity are dropped. If none remain, both branches below
            // are skipped, yet the receipt operation still runs and a "Y" result is returned.
            details = details.Where(n => n.DISTRIBUTE_QTY > 0).ToList();
            var distributeService = unity.Resolve<DistributeService>();
            var work = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var receiptDetailRepository = unity.Resolve<CrudRepository<receipt_detail>>();
            var orderInfoService = unity.Resolve<ShippingContainerService>();
            // A missing receipt line throws before the try block, so it reaches the caller instead
            // of becoming an "N" result.
            var receiptDetail = receiptDetailRepository.Get(n => n.RECEIPT_ID == id && n.LINE_ID == lineId);
            if (receiptDetail == null)
            {
                throw new BusinessException(C.R("VAS_000007"));
            }
            var skuService = unity.Resolve<InvSerialService>();
            skuService.SetSerialsProcessData(null, receiptDetail.SKU_OWNER_ID, receiptDetail.SKU_ID, null);
            // Serial-tracked SKUs are refused here, also outside the transaction, and the message
            // carries the owner and SKU.
            if (skuService.IsSerialSku())
            {
                throw new BusinessException(string.Format(C.R("InboundInfoService_000300"), receiptDetail.SKU_OWNER_ID, receiptDetail.SKU_ID));
            }
            // The key is true for rows with a container ID. For example, two rows for container C1
            // plus one blank row give {true: 2 rows, false: 1 row}.
            var dic = details.GroupBy(n => !string.IsNullOrEmpty(n.SHIPPING_CONTAINER_ID)).ToDictionary(n => n.Key, n => n.ToList());
            using (var transaction = work.DataContext.Database.BeginTransaction())
            {
                try
                {
                    List<DistributeDetailQueryDTO> list = null;
                    if (dic.ContainsKey(true))
                    {
                        list = dic[true];
                        var orderDic = list.GroupBy(n => n.SHIPPING_CONTAINER_ID).ToDictionary(n => n.Key, n => n.ToList());
                        distributeService.SetShippingStep(OrderStatus.Picked);
                        // The distribute service is initialised with this group's total quantity.
                        // PickDetails is read only after ConfirmOnly, so the order
                        // SetShippingStep, Init, ConfirmOnly must hold.
                        distributeService.Init(receiptDetail, list.Sum(n => n.DISTRIBUTE_QTY));
                        distributeService.ConfirmOnly(list);
                        foreach (var order in orderDic)
                        {
                            var pickDetails = new List<shipping_pick_detail>();
                            foreach (var shippingOrder in order.Value.GroupBy(n => n.SHIPPING_ORDER_ID))
                            {
                                var lineIds = shippingOrder.Select(n => (decimal?)n.LINE_ID).ToList();
                                // Line IDs are cast to decimal? to match the nullable
                                // ORDER_LINE_ID, which keeps only the pick details for this
                                // container's order lines.
                                pickDetails.AddRange(distributeService.PickDetails.Where(n => n.SHIPPING_ORDER_ID == shippingOrder.Key && lineIds.Contains(n.ORDER_LINE_ID)));
                            }
                            // SKU, owner and customer are taken from the container's first row.
                            // Other rows contribute only their quantities.
                            var first = order.Value.First();
                            var containerId = order.Key;
                            // The same container service instance is reconfigured for every
                            // container, so its mode and data are set again before each Pick.
                            orderInfoService.OnlyAttachContainer();
                            orderInfoService.SetData(containerId, first.CUSTOMER_ID);
                            orderInfoService.SetPickData(pickDetails);
                            orderInfoService.Pick(new ShippingContainerPickSkuDTO
                            {
                                SkuId = first.SKU_ID,
                                OwnerID = first.OWNER_ID,
                                SkuOwnerID = first.SKU_OWNER_ID,
                                Qty = order.Value.Sum(n => n.DISTRIBUTE_QTY),
                            });

                        }
                    }
                    if (dic.ContainsKey(false))
                    {
                        list = dic[false];
                        // The same distribute service is re-initialised for the uncontainered rows
                        // at the allocated step, with their own total.
                        distributeService.SetShippingStep(OrderStatus.Allocated);
                        distributeService.Init(receiptDetail, list.Sum(n => n.DISTRIBUTE_QTY));
                        distributeService.ConfirmOnly(list);
                    }
                    var inboundCommonMethod = unity.Resolve<InboundCommonMethod>();
                    // This runs inside the transaction, so it commits or rolls back together with
                    // the distribution.
                    inboundCommonMethod.ReceiptOperationNew(id, "", "InboundInfoService_000298", "", "InboundInfoService_000301", unity, work);
                    transaction.Commit();
                    result.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = receiptDetail.RECEIPT_ID,
                        DATA_LINE_ID = receiptDetail.LINE_ID.ToString(),
                        IS_OK = "Y",
                    });
                }
                catch (Exception e)
                {
                    // The rollback undoes both branches and the receipt operation. Only the
                    // exception message is kept in the result.
                    transaction.Rollback();
                    result.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = receiptDetail.RECEIPT_ID,
                        DATA_LINE_ID = receiptDetail.LINE_ID.ToString(),
                        IS_OK = "N",
                        ERROR_MSG = e.Message,
                    });
                }
            }
            return result;
        }

    }
}
