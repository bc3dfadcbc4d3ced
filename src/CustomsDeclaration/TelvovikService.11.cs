/*
 * Builds new receipt edit DTOs from existing receipts picked by ID, copying the header, transport,
 * trade partner and user-defined data, and every detail line with its lot and user-defined data,
 * through the shared mapper. Received, palletized, rejected and pre-QC quantities, LPN and case
 * IDs, and header totals are then cleared, and statuses are set to New, so each result describes a
 * receipt that has not yet been received. Expected quantities are turned into pack units. Nothing
 * is saved here; the caller gets the list.
 */
using NPOI.XSSF.Streaming.Values;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using Quantum.FrameWork;
using Quantum.FrameWork.Repository.EFExtensions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.Cloud;
using SCM.Contract.ConvertValue;
using SCM.Contract.WebApi.ApiException;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Filter;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class TelvovikService :BaseService,ITelvovikService
    {
        /// <summary>
        /// Returns one DTO per receipt the query finds. IDs with no matching receipt are skipped,
        /// so an empty or unmatched list gives an empty result. The order follows the query, not
        /// receiptIds.
        /// </summary>
        public List<ReceiptEditDTO> GenerateReceiptToExWhData(List<string> receiptIds)
        {
            var receiptList = new List<ReceiptEditDTO>();
            //采购入库单
            var receipts = _repo.GetByQuery<receipt>(x => receiptIds.Contains(x.RECEIPT_ID));
            foreach (var receiptmodel in receipts)
            {
                var receipt = new ReceiptEditDTO();
                // Each later map writes into the same DTO, so a field filled by more than one
                // source keeps the value from the last map that sets it.
                WmsAutoMapper.Mapper.Map(receiptmodel, receipt);
                WmsAutoMapper.Mapper.Map(receiptmodel.receipt_transport, receipt);
                WmsAutoMapper.Mapper.Map(receiptmodel.receipt_trade_partner, receipt);

                var udfModel = _repo.GetByID<receipt_udf>(receiptmodel.RECEIPT_ID);
                WmsAutoMapper.Mapper.Map(udfModel, receipt);

                var owner = _repo.GetByID<owner>(receiptmodel.OWNER_ID);
                #region receipt-detail
                var receiptDetailList = new List<ReceiptDetailEditDTO>();
                // Each detail line costs two further lookups below, by the composite key of
                // receipt ID and line ID.
                var _receiptDetails = _repo.GetByQuery<receipt_detail>(q => q.RECEIPT_ID == receiptmodel.RECEIPT_ID);
                ReceiptDetailEditDTO receiptDetail = null;
                foreach (var receiptDetailModel in _receiptDetails)
                {
                    receiptDetail = new ReceiptDetailEditDTO();
                    WmsAutoMapper.Mapper.Map(receiptDetailModel, receiptDetail);

                    var receiptDetailLot = _repo.GetByID<receipt_detail_lot>(receiptmodel.RECEIPT_ID, receiptDetailModel.LINE_ID);
                    WmsAutoMapper.Mapper.Map(receiptDetailLot, receiptDetail);

                    var receiptDetailUdf = _repo.GetByID<receipt_detail_udf>(receiptmodel.RECEIPT_ID, receiptDetailModel.LINE_ID);
                    WmsAutoMapper.Mapper.Map(receiptDetailUdf, receiptDetail);

                    // Progress from the source receipt is wiped so the copied line starts
                    // unreceived, with no pallet or case and no receipt date, and distribution
                    // restarts at New.
                    receiptDetail.PALLETIZED_QTY = default(decimal);
                    receiptDetail.RECEIVED_QTY = default(decimal);
                    receiptDetail.REJECTED_QTY = default(decimal);
                    receiptDetail.PREQC_QTY = default(decimal);
                    receiptDetail.LPN_ID = string.Empty;
                    receiptDetail.CASE_ID = string.Empty;
                    receiptDetail.RECEIPT_DATE = null;
                    receiptDetail.DISTRIBUTE_STATUS_SC = ProcessStatus.New;

                    // Turns the expected quantity into pack units. For example, 120 expected with
                    // a pack quantity of 12 gives 10. A pack quantity of zero or not set leaves
                    // the expected quantity as it is.
                    var packQty = receiptDetail.PACK_QTY.GetDecValue();
                    if (packQty != decimal.Zero)
                        receiptDetail.EXPECTED_QTY = receiptDetail.EXPECTED_QTY / packQty;

                    receiptDetailList.Add(receiptDetail);
                }

                receipt.ReceiptDetailList = receiptDetailList;
                #endregion

                // The header totals are set to zero and are not summed from the copied lines. The
                // receipt and PT statuses start at New, and the appointment flag is "N".
                receipt.RECEIPT_STATUS_SC = CommonStatus.New.ToString();
                receipt.TOTAL_AMOUNT = decimal.Zero;
                receipt.TOTAL_EXPECTED_QTY = decimal.Zero;
                receipt.TOTAL_GROSS_WGT = decimal.Zero;
                receipt.TOTAL_NET_WGT = decimal.Zero;
                receipt.TOTAL_PUTAWAY_QTY = decimal.Zero;
                receipt.TOTAL_RECEIVED_QTY = decimal.Zero;
                receipt.TOTAL_REJECTED_QTY = decimal.Zero;
                receipt.TOTAL_VOLUME = decimal.Zero;
                receipt.PT_STATUS_SC = CommonStatus.New.ToString();
                receipt.IS_APPOINTMENT = "N";
                receiptList.Add(receipt);
            }
            return receiptList;
        }
    }
}
