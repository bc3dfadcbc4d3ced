/*
 * Applies externally supplied updates to shipping and receipt records and reports each outcome as
 * a SyncResult with IS_OK "Y" or "N". Each method resolves the unit of work and CrudRepositoryBase
 * from the passed work context, loads target rows through the repository, edits fields, passes
 * them to repo.Update and calls Commit(true) once at the end. The batch waybill update loads
 * orders and transports for all requested ids up front and matches them in memory, recording a
 * failing item as "N" without stopping the loop. The receipt and shipping external-info updates
 * return "N" without committing when the header row is missing.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.CommonModels;
using SCMWMSEntity = SCM.WMS7.Model.Models;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.Utility;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {


        /// <summary>
        /// Sets WAYBILL_NO on each matched shipping order and STOP on its transport, then records
        /// an order operation through OutboundCommonMethod using the same unit of work that is
        /// committed after the loop.
        /// </summary>
        public List<SyncResult> UpdateShippingTradePartner(List<ShippingTradePartnerDTO> data, IWmsWorkContext unity,
          WHConfigQueryDTO wh = null)
        {
            List<SyncResult> reuslts = new List<SyncResult>();
            UnitOfWork<scmwmsContext> entitys = unity.Resolve<UnitOfWork<scmwmsContext>>();
            if (wh == null)
            {
                wh = unity.Resolve<WHConfigQueryDTO>();
            }
            OutboundCommonMethod cmd = unity.Resolve<OutboundCommonMethod>();
            var repo = unity.Resolve<CrudRepositoryBase>();
            // External ids are collected and de-duplicated so a single query loads every candidate
            // order, and a second query loads their transports, instead of querying once per item.
            var extOrderIds = data.Select(x => x.externalOrderId).Distinct().ToList();
            var shippingOrderList = repo.GetByQuery<shipping_order>(x => extOrderIds.Contains(x.EXTERNAL_ORDER_ID));
            var shippingOrderIds = shippingOrderList.Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();
            var shippingTransportList = repo.GetByQuery<shipping_transport>(x => shippingOrderIds.Contains(x.SHIPPING_ORDER_ID));
            foreach (var item in data)
            {
                try
                {
                    // A match needs both EXTERNAL_ORDER_ID and the order's SO_UDF26 to equal the
                    // item's values; for example, item {externalOrderId "A", soUdf26 "2"} does not
                    // match order "A" whose SO_UDF26 is "1", so it ends up as an "N" result.
                    var shippingOrder = shippingOrderList.Find(x => x.EXTERNAL_ORDER_ID == item.externalOrderId && x.shipping_udf.SO_UDF26 == item.soUdf26);
                    if (shippingOrder != null)
                    {
                        shippingOrder.WAYBILL_NO = item.waybillNo;
                        repo.Update(shippingOrder);
                        // Find returns the first transport with this order id, so only that
                        // transport's STOP is changed.
                        var transport = shippingTransportList.Find(x => x.SHIPPING_ORDER_ID == shippingOrder.SHIPPING_ORDER_ID);
                        if (transport != null)
                        {
                            transport.STOP = item.stop;
                            repo.Update(transport);
                        }
                        reuslts.Add(new SyncResult
                        {
                            DATA = item,
                            DATA_ID = item.externalOrderId,
                            IS_OK = "Y",
                        });
                        cmd.ShippingOrderOperationNew(shippingOrder.SHIPPING_ORDER_ID, string.Empty, "OutboundInfoService_000024", string.Empty, "TMS更新发货订单卸货顺序", unity, entitys);
                    }
                    else
                    {
                        // Thrown inside the try so the enclosing catch turns a missing order into
                        // an "N" result carrying the resource message.
                        throw new BusinessException(C.R("WebApiService_000416"));
                    }
                }
                catch (Exception ex)
                {
                    // Catching per item lets the loop continue, so one bad item does not block
                    // updates to the others.
                    reuslts.Add(new SyncResult
                    {
                        DATA = item,
                        DATA_ID = item.externalOrderId,
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
            }
            // Runs after the loop whether or not any item failed, persisting the updates of every
            // item that succeeded.
            entitys.Commit(true);
            return reuslts;
        }


        /// <summary>
        /// 更新入库通知中的外部订单信息
        /// </summary>
        /// <param name="receiptEditDto"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public SyncResult UpdateReceiptExternalInfo(ReceiptEditDTO receiptEditDto, IWmsWorkContext unity)
        {
            var entitys = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var repo = unity.Resolve<CrudRepositoryBase>();

            #region 更新入库通知单

            // The header is fetched by RECEIPT_ID; when it is absent nothing is updated or
            // committed.
            var receipt = repo.GetByQuery<receipt>(x => x.RECEIPT_ID == receiptEditDto.RECEIPT_ID).FirstOrDefault();
            if (receipt == null)
            {
                return new SyncResult()
                {
                    IS_OK = "N",
                    DATA_ID = receiptEditDto.RECEIPT_ID,
                    DATA = receiptEditDto,
                    ERROR_MSG = receiptEditDto.RECEIPT_ID + C.R("WebApiService_000054")
                };
            }
            // 更新入库通知中的相关信息
            receipt.EXTERNAL_RECEIPT_ID = receiptEditDto.EXTERNAL_RECEIPT_ID;
            receipt.EXTERNAL_RECEIPT_ID2 = receiptEditDto.EXTERNAL_RECEIPT_ID2;
            repo.Update(receipt);

            #endregion

            #region 更新入库通知明细

            // Every detail line of the receipt receives the header's new EXTERNAL_RECEIPT_ID,
            // including lines with no matching entry in the DTO.
            var receiptDetailList = repo.GetByQuery<SCM.WMS7.Model.Models.receipt_detail>(x => x.RECEIPT_ID == receiptEditDto.RECEIPT_ID);
            foreach (var receiptDetailModel in receiptDetailList)
            {
                receiptDetailModel.EXTERNAL_RECEIPT_ID = receipt.EXTERNAL_RECEIPT_ID;
                // With a null ReceiptDetailList, only the header's external receipt id is copied
                // onto the lines.
                if (receiptEditDto.ReceiptDetailList != null)
                {
                    var receiptDetail = receiptEditDto.ReceiptDetailList.Find(x => x.LINE_ID == receiptDetailModel.LINE_ID);
                    if (receiptDetail != null)
                    {
                        receiptDetailModel.EXTERNAL_LINE_ID = receiptDetail.EXTERNAL_LINE_ID;
                        // EXTERNAL_LINE_ID is always overwritten from the matched DTO line, even
                        // with null, while PO_LINE_ID changes only when a value is supplied; a DTO
                        // line {EXTERNAL_LINE_ID "E1", PO_LINE_ID null} sets "E1" and keeps the
                        // stored PO_LINE_ID.
                        if (receiptDetail.PO_LINE_ID.HasValue)
                        {
                            receiptDetailModel.PO_LINE_ID = receiptDetail.PO_LINE_ID;
                        }
                    }
                }
                repo.Update(receiptDetailModel);
            }
            #endregion

            // Header and detail changes are committed together in one call.
            entitys.Commit(true);

            return new SyncResult()
            {
                IS_OK = "Y",
                DATA_ID = receiptEditDto.RECEIPT_ID,
                DATA = receiptEditDto,
            };
        }

        /// <summary>
        /// 更新出库单中的外部订单信息
        /// </summary>
        /// <param name="shippingDetailList"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public SyncResult UpdateShippingExternalInfo(List<v_shipping_detail_list> shippingDetailList, IWmsWorkContext unity)
        {
            // The order id and the external id both come from the first row, so the whole list is
            // applied to that row's SHIPPING_ORDER_ID, and that row's SOD_UDF15 becomes the
            // header's EXTERNAL_ORDER_ID2.
            var entitys = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var repo = unity.Resolve<CrudRepositoryBase>();

            // 获取发货订单ID及原始单ID
            var shippingOrderId = shippingDetailList.FirstOrDefault().SHIPPING_ORDER_ID;
            var externalOrderId = shippingDetailList.FirstOrDefault().SOD_UDF15;

            #region 更改发货订单

            var shippingOrder = repo.GetByQuery<shipping_order>(x => x.SHIPPING_ORDER_ID == shippingOrderId).FirstOrDefault();
            if (shippingOrder == null)
            {
                return new SyncResult()
                {
                    IS_OK = "N",
                    DATA_ID = shippingOrderId,
                    DATA = shippingDetailList,
                    ERROR_MSG = shippingOrderId + C.R("WebApiService_000054")
                };
            }
            shippingOrder.EXTERNAL_ORDER_ID2 = externalOrderId;
            repo.Update(shippingOrder);

            #endregion

            #region // 更改发货订单明细

            // All detail rows of the order are loaded once and then matched to the input rows by
            // LINE_ID in memory.
            var shippingOrderDetailList = repo.GetByQuery<shipping_order_detail>(x => x.SHIPPING_ORDER_ID == shippingOrderId);
            foreach (var item in shippingDetailList)
            {
                // 获取发货订单明细
                var shippingDetailModel = shippingOrderDetailList.Where(p => p.LINE_ID == item.LINE_ID).FirstOrDefault();
                if (shippingDetailModel == null)
                {
                    // Input rows without a matching detail line are skipped, and the result is
                    // still "Y".
                    continue;
                }
                // 更改订单
                shippingDetailModel.BUYER_PO = item.BUYER_PO;
                repo.Update(shippingDetailModel);
            }

            #endregion

            // The header and detail edits are committed in one call before the success result is
            // returned.
            entitys.Commit(true);

            return new SyncResult()
            {
                IS_OK = "Y",
                DATA_ID = shippingOrderId,
                DATA = shippingDetailList
            };
        }
    }
}
