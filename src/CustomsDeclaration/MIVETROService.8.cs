/*
 * Merges incoming receipt-line and shipping-order edits into rows that are already stored, as part
 * of a partial service class. Incoming DTOs are matched to stored rows by their external receipt
 * or order id and their external line id. Matched rows are changed in place and written back
 * through _repo.Update. Unmatched receipt lines become new detail, lot and udf rows, which are
 * inserted in batches once every line has been handled. Receipt quantity changes are limited by
 * how far the line has progressed, and a shipping order is re-saved only while it still has a New
 * detail line. For shipping orders the details are saved first, and only then are the order total,
 * status and process recomputed from the same detail list.
 */
using AutoMapper;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Get;
using SCM.WMS7.Model.HelperModels;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework.DBAccess.EFCore;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MIVETROService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IMLILYService
    {
        #region 入库订单


        /// <summary>
        /// 批量保存入库订单明细
        /// </summary>
        /// <param name="datas"></param>
        /// <param name="sysDetails">已存在的detail数据</param>
        private void SaveReceiptDetails(List<ReceiptDetailEditDTO> datas, List<receipt_detail> sysDetails, List<receipt_detail_lot> sysDetailLots, List<receipt_detail_udf> sysDetailUdfs)
        {
            // With no stored lines this pass is skipped. The keys compare by value, because
            // anonymous objects of the same shape are equal when their property values are equal,
            // so List.Contains finds a stored line whose pair of external ids was sent again.
            if (sysDetails.Any())
            {
                //删除行处理
                var keys = datas.Select(s => new { s.EXTERNAL_RECEIPT_ID, s.EXTERNAL_LINE_ID }).Distinct().ToList();
                // Stored lines whose external receipt and line ids are no longer sent are closed,
                // not deleted, even when the counts match.
                sysDetails.Where(w => !keys.Contains(new { w.EXTERNAL_RECEIPT_ID, w.EXTERNAL_LINE_ID })).ToList().ForEach(f =>
                {
                    f.RECEIPT_STATUS_SC = CommonStatus.Closed;
                    _repo.Update(f);
                });
            }

            // New rows are only collected inside the loop, so a BusinessException thrown for any
            // line stops the method before any batch insert runs.
            var newDetails = new List<receipt_detail>();
            var newDetailLots = new List<receipt_detail_lot>();
            var newDetailUdfs = new List<receipt_detail_udf>();

            var newLineId = sysDetails.Max(m => m.LINE_ID) + Decimal.One;

            foreach (var item in datas)
            {
                // When several stored lines share the same external ids, the first one found is
                // used.
                var detail = sysDetails.FirstOrDefault(f => f.EXTERNAL_RECEIPT_ID == item.EXTERNAL_RECEIPT_ID && f.EXTERNAL_LINE_ID == item.EXTERNAL_LINE_ID);

                if (detail != null)
                {
                    // Lot and udf rows are found through the detail's RECEIPT_ID and LINE_ID.
                    var detailLot = sysDetailLots.FirstOrDefault(f => f.RECEIPT_ID == detail.RECEIPT_ID && f.LINE_ID == detail.LINE_ID);
                    var detailUdf = sysDetailUdfs.FirstOrDefault(f => f.RECEIPT_ID == detail.RECEIPT_ID && f.LINE_ID == detail.LINE_ID);
                    // The value is kept so it can be put back after the DTO copy and the status
                    // changes below.
                    var dStatus = detail.DISTRIBUTE_STATUS_SC;
                    // A Received line is never touched, and a line stored Closed and sent Closed
                    // again is left alone. A stored Closed line sent with any other status is
                    // reopened below.
                    if (detail.RECEIPT_STATUS_SC != ReceiptStatus.Received && (detail.RECEIPT_STATUS_SC != CommonStatus.Closed || item.RECEIPT_STATUS_SC != CommonStatus.Closed.ToString()))
                    {
                        item.RECEIPT_ID = detail.RECEIPT_ID;
                        item.LINE_ID = detail.LINE_ID;
                        // Closing is handled first; when the incoming line is Closed, the reopen
                        // test on the next condition cannot hold.
                        if (item.RECEIPT_STATUS_SC == CommonStatus.Closed.ToString())
                        {
                            detail.RECEIPT_STATUS_SC = CommonStatus.Closed;
                        }
                        // Reopening does not fall back to a fixed status: GetReceiptDetailStatus
                        // works out the line's status again.
                        if (detail.RECEIPT_STATUS_SC == CommonStatus.Closed && item.RECEIPT_STATUS_SC != CommonStatus.Closed.ToString())
                        {
                            detail.RECEIPT_STATUS_SC = _incommonmethod.GetReceiptDetailStatus(detail.RECEIPT_ID, detail.LINE_ID, _unity, detail);
                        }

                        // Only a New line takes the whole DTO through Extend, and its DTO status
                        // is cleared first. Lines already in progress change only EXPECTED_QTY and
                        // status below, and other statuses change nothing more here.
                        if (detail.RECEIPT_STATUS_SC == CommonStatus.New)
                        {
                            item.RECEIPT_STATUS_SC = null;
                            SCM.WMS7.DTO.AutoMapper.Extend(detail, item);
                        }
                        else if (detail.RECEIPT_STATUS_SC == ReceiptStatus.PartReceived || detail.RECEIPT_STATUS_SC == ReceiptStatus.PartPalletized || detail.RECEIPT_STATUS_SC == ReceiptStatus.Palletized)
                        {
                            // Once receiving has started the SKU is fixed, and a different SKU_ID
                            // fails the whole save.
                            if (detail.SKU_ID != item.SKU_ID)
                            {
                                throw new BusinessException(string.Format(C.R("单据:{0},行号:{1},非开放状态不能更新") + C.R("SKU_ID"), detail.EXTERNAL_RECEIPT_ID, detail.EXTERNAL_LINE_ID));
                            }
                            // Raising the expected quantity is always accepted and keeps the
                            // current status. Lowering it is checked against what has already been
                            // received or palletized.
                            if (item.EXPECTED_QTY > detail.EXPECTED_QTY)
                            {
                                detail.EXPECTED_QTY = item.EXPECTED_QTY;
                            }
                            else if (item.EXPECTED_QTY < detail.EXPECTED_QTY)
                            {
                                if (detail.RECEIPT_STATUS_SC == ReceiptStatus.PartReceived)
                                {
                                    // The cut is accepted only when GetDecReduce(expected,
                                    // received) is at least GetDecReduce(expected, new expected);
                                    // otherwise a BusinessException with CustomsDeclaration_000178
                                    // is thrown.
                                    var decExpectRec = CommonMethod.GetDecReduce(detail.EXPECTED_QTY, detail.RECEIVED_QTY);
                                    var decExpectItemEx = CommonMethod.GetDecReduce(detail.EXPECTED_QTY, item.EXPECTED_QTY);
                                    if (decExpectRec >= decExpectItemEx)
                                    {
                                        detail.EXPECTED_QTY = item.EXPECTED_QTY;
                                        // A cut down to the received quantity completes the line:
                                        // with 4 received, lowering expected to 4 marks it
                                        // Received, while lowering it to 5 keeps it PartReceived.
                                        if (detail.EXPECTED_QTY <= detail.RECEIVED_QTY)
                                        {
                                            detail.RECEIPT_STATUS_SC = ReceiptStatus.Received;
                                        }
                                    }
                                    else
                                    {
                                        throw new BusinessException(string.Format(C.R("CustomsDeclaration_000178"), detail.EXTERNAL_RECEIPT_ID, detail.EXTERNAL_LINE_ID));
                                    }
                                }
                                else if (detail.RECEIPT_STATUS_SC == ReceiptStatus.PartPalletized || detail.RECEIPT_STATUS_SC == ReceiptStatus.Palletized)
                                {
                                    // The same rule as for PartReceived is applied, measured
                                    // against PALLETIZED_QTY instead of RECEIVED_QTY.
                                    var decExpectPal = CommonMethod.GetDecReduce(detail.EXPECTED_QTY, detail.PALLETIZED_QTY);
                                    var decExpectItemEx = CommonMethod.GetDecReduce(detail.EXPECTED_QTY, item.EXPECTED_QTY);
                                    if (decExpectPal >= decExpectItemEx)
                                    {
                                        detail.EXPECTED_QTY = item.EXPECTED_QTY;
                                        // Here the status is always set again: expected 6 with 6
                                        // palletized gives Palletized, and with 5 palletized it
                                        // gives PartPalletized.
                                        if (detail.EXPECTED_QTY <= detail.PALLETIZED_QTY)
                                        {
                                            detail.RECEIPT_STATUS_SC = ReceiptStatus.Palletized;
                                        }
                                        else
                                        {
                                            detail.RECEIPT_STATUS_SC = ReceiptStatus.PartPalletized;
                                        }

                                    }
                                    else
                                    {
                                        throw new BusinessException(string.Format(C.R("CustomsDeclaration_000178"), detail.EXTERNAL_RECEIPT_ID, detail.EXTERNAL_LINE_ID));
                                    }
                                }
                            }
                        }
                        // Restoring the value read earlier means neither Extend nor the status
                        // work can change the stored distribution status.
                        detail.DISTRIBUTE_STATUS_SC = dStatus;
                        AutoFillModelData(detail);
                        _repo.Update(detail);
                        // The lot and udf rows are refreshed from the same DTO whenever the detail
                        // is updated.
                        SCM.WMS7.DTO.AutoMapper.Extend(detailLot, item);
                        _repo.Update(detailLot);

                        SCM.WMS7.DTO.AutoMapper.Extend(detailUdf, item);
                        _repo.Update(detailUdf);
                    }
                }
                else
                {
                    //新建            
                    item.RECEIPT_ID = sysDetails.First().RECEIPT_ID;
                    // The new line joins the receipt of the first stored line and starts as New.
                    item.LINE_ID = newLineId;
                    item.RECEIPT_STATUS_SC = ReceiptStatus.New.ToString();

                    // The name and pack come from the owner's cached SKU, and an unknown SKU fails
                    // the save.
                    var mSku = _cacheOwnerInfo.GetSku(item.OWNER_ID, item.SKU_ID);
                    if (mSku == null)
                    {
                        throw new BusinessException(string.Format(C.R("货品:{0}，在当前系统不存在"), item.SKU_ID));
                    }
                    item.SKU_NAME = mSku.SKU_NAME;
                    item.PACK_ID = mSku.PACK_ID;

                    // The pack has to be initialised before its units are read. PACK_QTY comes
                    // from the pack for the line's UOM_ID, and EA_UOM_ID comes from GetPack("1",
                    // true).
                    _skuPackService.Init(item.PACK_ID);
                    var pack = _skuPackService.GetPackByUom(item.UOM_ID);
                    item.PACK_QTY = pack.PACK_QTY;
                    item.EA_UOM_ID = _skuPackService.GetPack("1", true).UOM_ID;


                    // One DTO is mapped to all three row types.
                    var newDetail = WmsAutoMapper.Mapper.Map<ReceiptDetailEditDTO, receipt_detail>(item);

                    var newDetailLot = WmsAutoMapper.Mapper.Map<ReceiptDetailEditDTO, receipt_detail_lot>(item);
                    var newDetailUdf = WmsAutoMapper.Mapper.Map<ReceiptDetailEditDTO, receipt_detail_udf>(item);

                    CommonMethod.AutoFillModelData(newDetail, _unity, true);
                    CommonMethod.AutoFillModelData(newDetailLot, _unity, true);
                    CommonMethod.AutoFillModelData(newDetailUdf, _unity, true);


                    newDetails.Add(newDetail);
                    newDetailLots.Add(newDetailLot);
                    newDetailUdfs.Add(newDetailUdf);

                    newLineId++;
                }
            }

            if (newDetails.Any())
            {
                _repo.BatchInsert(newDetails.ToArray());

                // The caller's list now also holds the inserted lines, so anything computed from
                // that list afterwards counts them.
                sysDetails.AddRange(newDetails);
            }

            if (newDetailLots.Any())
            {
                _repo.BatchInsert(newDetailLots.ToArray());
            }

            if (newDetailUdfs.Any())
            {
                _repo.BatchInsert(newDetailUdfs.ToArray());
            }

        }

        /// <summary>
        /// Closing a line that is already stored Closed is rejected. The message names the line by
        /// its external ids and shows its current status name.
        /// </summary>
        private void CheckReceiptDetailStatus(receipt_detail sysData, ReceiptDetailEditDTO data)
        {
            //如果数据库中detail已经关闭状态，不允许再更新为关闭
            if (data.RECEIPT_STATUS_SC == CommonStatus.Closed.ToString() && sysData.RECEIPT_STATUS_SC == CommonStatus.Closed)
            {
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000180"), sysData.EXTERNAL_RECEIPT_ID, sysData.EXTERNAL_LINE_ID, _receiptStatusCode.GetDetailName(sysData.RECEIPT_STATUS_SC.ToString())));
            }

        }
        #endregion


        #region 出库
        /// <summary>
        /// 批量保存出库老订单
        /// </summary>
        /// <param name="sDatas"></param>
        /// <param name="datas"></param>
        private void BatchSaveOldShippings(List<shipping_order> sDatas, List<ShippingOrderEditDTO> datas)
        {
            // Details, lots and udfs for all the orders are loaded with one query each, then split
            // per order inside the loop.
            var shippingOrderIds = sDatas.Select(s => s.SHIPPING_ORDER_ID).ToList();
            var sysDetails = _repo.GetByQuery<shipping_order_detail>(r => shippingOrderIds.Contains(r.SHIPPING_ORDER_ID));
            var sysDetailLots = _repo.GetByQuery<shipping_detail_lot>(r => shippingOrderIds.Contains(r.SHIPPING_ORDER_ID));
            var sysDetailUdfs = _repo.GetByQuery<shipping_detail_udf>(r => shippingOrderIds.Contains(r.SHIPPING_ORDER_ID));

            foreach (var item in sDatas)
            {
                // Each stored order needs an incoming order with the same EXTERNAL_ORDER_ID; First
                // throws InvalidOperationException when there is none.
                var editData = datas.First(f => f.EXTERNAL_ORDER_ID == item.EXTERNAL_ORDER_ID);
                // A Closed order sent with every line Closed, or with no lines at all, is skipped
                // unchanged.
                if (item.ORDER_STATUS_SC == CommonStatus.Closed && editData.ShippingOrderDetailList.All(a => a.ORDER_STATUS_SC == CommonStatus.Closed.ToString()))
                {
                    continue;
                }

                // This checks only the fetched details of this order.
                if (!sysDetails.Any(a => a.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && a.ORDER_STATUS_SC == OrderStatus.New))
                {
                    // The message carries the external order id and the name of the order's
                    // current status.
                    throw new BusinessException(string.Format(C.R("CustomsDeclaration_000177"), item.EXTERNAL_ORDER_ID, _shippingStatusCode.GetDetailName(item.ORDER_STATUS_SC.ToString())));
                }
                var detailSys = sysDetails.Where(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).ToList();
                var detailLotSys = sysDetailLots.Where(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).ToList();
                var detailUdfSys = sysDetailUdfs.Where(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).ToList();


                SaveShippingDetails(editData.ShippingOrderDetailList, detailSys, detailLotSys, detailUdfSys);
                // The total and the status are taken from detailSys after SaveShippingDetails has
                // run on it, so they reflect the saved lines.
                item.TOTAL_ORDER_QTY = detailSys.Sum(s => s.ORDER_QTY);
                // When every detail is Closed the order is closed; otherwise
                // GetShippingOrderStatus derives the status from the same details.
                if (detailSys.All(a => a.ORDER_STATUS_SC == CommonStatus.Closed))
                {
                    item.ORDER_STATUS_SC = CommonStatus.Closed;
                }
                else
                {
                    item.ORDER_STATUS_SC = _outboundCommonMethod.GetShippingOrderStatus(item.SHIPPING_ORDER_ID, _unity, detailSys, 0);
                }
                // This runs last, after the order's total and status have been set.
                UpdateShippingProcess(item, detailSys);
            }
        }
        #endregion

    }
}
