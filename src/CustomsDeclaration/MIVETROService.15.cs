/*
 * Receives goods for a customs clearance warehouse transfer against an existing receipt line, and
 * creates putaway for them in one database transaction. QRReceiving validates the source and
 * target DTOs and reads the current line from v_receipt_detail_list. CheckReceivingQty then caps
 * the quantity by the line's over-receipt settings, and the capped part is received on the
 * original line. When the _isExceedReceiving flag set by SetIsExceedReceiving is on, any quantity
 * above the cap goes onto a new receipt. GenerateReceiptData clones that receipt from the original
 * header and line, and it is received and put away the same way.
 */
using Newtonsoft.Json;
using Quantum.Applications;
using Quantum.Applications.Web;
using Quantum.Framework.Infrastructure.WebApp.Stream;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO.View;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Algorithm;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.CrossDocking;
using SCM.WMS7.Service.Freight;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Transactions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MIVETROService : BaseService, IMLILYService
    {
        /// <summary>
        /// 按收货明细生成完整的上架明细
        /// </summary>
        /// <param name="detail"></param>
        /// <param name="detailDTO"></param>
        /// <returns></returns>
        private List<ReceiptDetailHistoryEditDTO> GenerateQRRecevingByDetails(receipt_detail detail, ReceiptDetailEditDTO detailDTO)
        {
            // Builds the single history row the receiving processor executes. The inbound function
            // creates it from the stored line plus lot attributes mapped from the DTO. The DTO's
            // received quantity always replaces the history's, while location and LPN replace it
            // only when the DTO supplies them.
            var history = _inboundfunction.GenerateReceiptDetailHistory(detail, WmsAutoMapper.Mapper.Map<ReceiptDetailEditDTO, receipt_detail_lot>(detailDTO));
            history.RECEIVED_QTY = detailDTO.RECEIVED_QTY;
            if (!CommonMethod.CheckIsNull(detailDTO.LOC))
            {
                history.LOC = detailDTO.LOC;
            }
            if (!CommonMethod.CheckIsNull(detailDTO.LPN_ID))
            {
                history.LPN_ID = detailDTO.LPN_ID;
            }
            return new List<ReceiptDetailHistoryEditDTO>() { history };
        }

        /// <summary>
        /// 设置是否允许超收
        /// </summary>
        /// <param name="isExceedReceiving"></param>
        public void SetIsExceedReceiving(bool isExceedReceiving)
        {
            // Stores the flag CheckReceivingQty reads, so set it before QRReceiving. When false, a
            // quantity above the line's allowance is rejected; when true, the excess is split off
            // onto a new receipt.
            _isExceedReceiving = isExceedReceiving;
        }

        /// <summary>
        /// 清关转仓
        /// </summary>
        /// <param name="fromDetail"></param>
        /// <param name="toDetail"></param>
        public void QRReceiving(ReceiptDetailEditDTO fromDetail, ReceiptDetailEditDTO toDetail)
        {
            // Both DTOs need a receipt id, a positive line id and a SKU; the target also needs a
            // positive received quantity.
            CheckQRFromReceiving(fromDetail);
            CheckQRToReceiving(toDetail);
            var param = new SearchParameters();
            // The query is keyed on the source line, so the limits and the received and rejected
            // totals come from fromDetail's receipt, while the quantity, location and LPN come
            // from toDetail.
            CommonMethod.GetSqlWhereByModel<ReceiptDetailEditDTO, v_receipt_detail_list>(param,
                 new ReceiptDetailEditDTO()
                 {
                     RECEIPT_ID = fromDetail.RECEIPT_ID,
                     LINE_ID = fromDetail.LINE_ID
                 });
            // Takes the first matching row; if there is no row, CheckReceivingQty throws.
            var nowData = GetReceiptDetails(param.QueryModel).FirstOrDefault();
            decimal exceedQty = decimal.Zero;
            // May lower toDetail.RECEIVED_QTY to the allowed amount and set exceedQty to what is
            // left above it.
            CheckReceivingQty(nowData, toDetail, ref exceedQty);
            var loc = toDetail.LOC;
            // CheckReceivingToLoc may replace the location through ref; an empty result leaves
            // toDetail.LOC as it was.
            CheckReceivingToLoc(ref loc);
            if (!string.IsNullOrEmpty(loc))
            {
                toDetail.LOC = loc;
            }
            using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // Reloads the stored entity by the view row's keys so the receiving processor
                    // works on the receipt_detail line, not the view row.
                    var detail = _repo.GetByID<receipt_detail>(nowData.RECEIPT_ID, nowData.LINE_ID);
                    _receivingProcessor.SetProcessData(detail, null, null, true, false, false, true);
                    _receivingProcessor.Exceute(GenerateQRRecevingByDetails(detail, toDetail));
                    // Putaway is built from the receiving processor's Detail and Data after
                    // Exceute, so these calls must stay in this order.
                    _putawayProcessor.SetProcessData(_receivingProcessor.Detail, null, null, true);
                    _putawayProcessor.CreatePutaway(_receivingProcessor.Data);
                    // 如果有超收数量，则生成一行新的收货明细
                    if (exceedQty > decimal.Zero)
                    {
                        // Reuses toDetail for the excess line. Its expected and received
                        // quantities both become the excess, and its keys point back at the
                        // original line so GenerateReceiptData copies that line's header and
                        // attributes.
                        toDetail.EXPECTED_QTY = exceedQty;
                        toDetail.RECEIVED_QTY = exceedQty;
                        toDetail.RECEIPT_ID = detail.RECEIPT_ID;
                        toDetail.LINE_ID = detail.LINE_ID;
                        // GenerateReceiptData also rescales toDetail.EXPECTED_QTY by the pack
                        // ratio, while RECEIVED_QTY stays the unscaled excess.
                        var receipt = GenerateReceiptData(toDetail);
                        BatchSaveNewReceipts(new List<ReceiptEditDTO>() { receipt });
                        // The new receipt must already be saved here, because the processor loads
                        // it by id; its one line has the id GenerateReceiptDetailData gave it.
                        toDetail.LINE_ID = receipt.ReceiptDetailList[0].LINE_ID;
                        _receivingProcessor.SetProcessData(receipt.RECEIPT_ID, toDetail.LINE_ID, true);
                        _receivingProcessor.Exceute(GenerateQRRecevingByDetails(_receivingProcessor.Detail, toDetail));
                        _putawayProcessor.SetProcessData(_receivingProcessor.Detail, null, null, true);
                        _putawayProcessor.CreatePutaway(_receivingProcessor.Data);
                    }
                    // The unit of work is committed first, then the transaction opened on the same
                    // DataContext.Database, so the original line and any excess receipt are
                    // settled together.
                    _unitofWork.Commit(true);
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        // A failure during rollback is only logged, so the exception rethrown is
                        // the original one, not the rollback error.
                        transaction.Rollback();
                    }
                    catch (Exception rollbackEx)
                    {
                        LogEx.LogDebug(rollbackEx.Message);
                    }

                    throw ex;
                }
            }
        }

        private ReceiptEditDTO GenerateReceiptData(ReceiptDetailEditDTO data)
        {
            // Clones the original receipt into a new, unsaved ReceiptEditDTO with one line. The
            // header is merged from the receipt and its optional transport, arrival, trade partner
            // and UDF records. The line is merged from the detail, lot and detail UDF rows for
            // data's receipt and line. Quantities, totals, dates and external ids are reset, a new
            // line id and receipt id are drawn, and the receipt type flagged with SCD_UDF1 "Y" is
            // chosen.
            var current = _repo.GetByID<receipt>(data.RECEIPT_ID);
            var receipt = WmsAutoMapper.Mapper.Map<receipt, ReceiptEditDTO>(current);
            var transport = _repo.GetByID<receipt_transport>(data.RECEIPT_ID);
            if (transport != null)
            {
                WmsAutoMapper.Mapper.Map(transport, receipt);
            }
            var arrival = _repo.GetByID<receipt_arrival>(data.RECEIPT_ID);
            if (arrival != null)
            {
                WmsAutoMapper.Mapper.Map(arrival, receipt);
            }
            var tradePartner = _repo.GetByID<receipt_trade_partner>(data.RECEIPT_ID);
            if (tradePartner != null)
            {
                WmsAutoMapper.Mapper.Map(tradePartner, receipt);
            }
            var udf = _repo.GetByID<receipt_udf>(data.RECEIPT_ID);
            if (udf != null)
            {
                WmsAutoMapper.Mapper.Map(udf, receipt);
            }
            // The owner supplies the ASN prefix of the new receipt id; a missing owner gives no
            // prefix.
            var owner = _repo.GetByID<owner>(current.OWNER_ID);
            var details = new List<ReceiptDetailEditDTO>();

            var detail = _repo.Get<receipt_detail>(f => f.RECEIPT_ID == data.RECEIPT_ID && f.LINE_ID == data.LINE_ID);
            var detailDTO = new ReceiptDetailEditDTO();
            WmsAutoMapper.Mapper.Map(detail, detailDTO);

            var detailLot = _repo.Get<receipt_detail_lot>(f => f.RECEIPT_ID == data.RECEIPT_ID && f.LINE_ID == data.LINE_ID);
            WmsAutoMapper.Mapper.Map(detailLot, detailDTO);

            var detailUdf = _repo.Get<receipt_detail_udf>(f => f.RECEIPT_ID == data.RECEIPT_ID && f.LINE_ID == data.LINE_ID);
            WmsAutoMapper.Mapper.Map(detailUdf, detailDTO);

            // The copied line starts as a new, unreceived line; only the expected quantity,
            // weights and volume come from data.
            detailDTO.PALLETIZED_QTY = decimal.Zero;
            detailDTO.RECEIVED_QTY = decimal.Zero;
            detailDTO.REJECTED_QTY = decimal.Zero;
            detailDTO.PREQC_QTY = decimal.Zero;
            detailDTO.LPN_ID = string.Empty;
            detailDTO.CASE_ID = string.Empty;
            detailDTO.RECEIPT_DATE = null;
            detailDTO.DISTRIBUTE_STATUS_SC = ProcessStatus.New;
            // Converts the excess into the line's expected unit by multiplying the
            // asterisk-separated factors of MODEL_PACK_QTY_STR and dividing by PACK_QTY. For
            // example, an excess of 3 with "2*12" and PACK_QTY 6 gives 3 * 24 / 6 = 12. A null
            // MODEL_PACK_QTY_STR makes the result zero, and a factor that is not a number makes
            // decimal.Parse throw.
            data.EXPECTED_QTY = (data.EXPECTED_QTY *
                    ((detail.MODEL_PACK_QTY_STR == null ? 0 : detail.MODEL_PACK_QTY_STR
                                      .Split("*", StringSplitOptions.RemoveEmptyEntries)
                                      .Select(s => decimal.Parse(s))
                                      .Aggregate((a, b) => a * b))) / CommonMethod.GetDecValue(detail.PACK_QTY));
            detailDTO.EXPECTED_QTY = data.EXPECTED_QTY;
            // Weights and volume are taken from data as given, without scaling.
            detailDTO.GROSS_WGT = data.GROSS_WGT;
            detailDTO.NET_WGT = data.NET_WGT;
            detailDTO.VOLUME = data.VOLUME;

            // Asks for exactly one new line id; any other result throws, which aborts the whole
            // transfer.
            var NewDetailId = _inboundfunction.GenerateReceiptDetailData(data.RECEIPT_ID, current.WH_ID, detail.CUSTOMS_STATUS, 1);
            if (NewDetailId != null && NewDetailId.Length == 1)
            {
                detailDTO.LINE_ID = NewDetailId[0];
            }
            else
            {
                throw new BusinessException("生成新的收货明细作业号失败!");
            }
            details.Add(detailDTO);
            receipt.ReceiptDetailList = details;
            
            // The new receipt id is the owner's ASN prefix followed by the next number of the
            // "RECEIPT" sequence for the current warehouse model.
            receipt.RECEIPT_ID = (owner == null ? "" : owner.ASN_ALPHA_PREFIX) + NextNumGenService.GetInstance().GenNextNumStr("RECEIPT", _whModel);
            // Statuses go back to new and the receipt is marked as manual, so the copied totals,
            // external references and dates don't carry over from the original receipt.
            receipt.RECEIPT_STATUS_SC = CommonStatus.New.ToString();
            receipt.RECEIPT_FROM_SC = "FromManual";
            receipt.EXTERNAL_RECEIPT_ID = string.Empty;
            receipt.EXTERNAL_RECEIPT_ID2 = string.Empty;
            receipt.INBOUND_ID = string.Empty;
            receipt.TOTAL_AMOUNT = decimal.Zero;
            receipt.TOTAL_EXPECTED_QTY = decimal.Zero;
            receipt.TOTAL_GROSS_WGT = decimal.Zero;
            receipt.TOTAL_NET_WGT = decimal.Zero;
            receipt.TOTAL_PUTAWAY_QTY = decimal.Zero;
            receipt.TOTAL_RECEIVED_QTY = decimal.Zero;
            receipt.TOTAL_REJECTED_QTY = decimal.Zero;
            receipt.TOTAL_VOLUME = decimal.Zero;
            receipt.RECEIPT_DATE = null;
            receipt.EXPENSE_CHARGE_DATE = null;
            receipt.PT_STATUS_SC = CommonStatus.New.ToString();
            receipt.IS_APPOINTMENT = "N";
            receipt.ACTUAL_ARRIVAL_DATE = null;
            receipt.ARRIVAL_CONFIRM_DATE = null;
            receipt.CLOSED_DATE = null;
            receipt.EXPECTED_ARRIVAL_DATE = null;
            receipt.FINAL_LOCATION = null;
            // Picks the first RECEIPT_TYPE code whose SCD_UDF1 is "Y". Without one the exception
            // is thrown inside QRReceiving's try, so the transaction is rolled back.
            var type = new SysCodeSetting(SysCodeSetting.RECEIPT_TYPE, _unity).Details.FirstOrDefault(f => f.SCD_UDF1 == "Y");
            if (type != null)
            {
                receipt.RECEIPT_TYPE_SC = type.SYS_CODE;
            }
            else
            {
                throw new BusinessException(C.R("CustomsDeclaration_000189"));
            }
            return receipt;
        }

        /// <summary>
        /// 校验入WMS清关转仓收货
        /// </summary>
        /// <param name="data"></param>
        private void CheckQRFromReceiving(ReceiptDetailEditDTO data)
        {
            // Checks only the source line reference; its quantity is not checked, since
            // QRReceiving takes the amount from the target DTO.
            if (data == null)
            {
                throw new BusinessException(C.R("CustomsDeclaration_000190"));
            }
            if (string.IsNullOrEmpty(data.RECEIPT_ID))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000191"));
            }
            if (CommonMethod.GetDecValue(data.LINE_ID) <= decimal.Zero)
            {
                throw new BusinessException(C.R("CustomsDeclaration_000192"));
            }
            if (string.IsNullOrEmpty(data.SKU_ID))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000193"));
            }
        }

        /// <summary>
        /// 校验出WMS清关转仓收货
        /// </summary>
        /// <param name="data"></param>
        private void CheckQRToReceiving(ReceiptDetailEditDTO data)
        {
            // Same checks as for the source, plus a positive received quantity, which is the
            // amount to receive.
            if (data == null)
            {
                throw new BusinessException(C.R("CustomsDeclaration_000190"));
            }
            if (string.IsNullOrEmpty(data.RECEIPT_ID))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000191"));
            }
            if (CommonMethod.GetDecValue(data.LINE_ID) <= decimal.Zero)
            {
                throw new BusinessException(C.R("CustomsDeclaration_000192"));
            }
            if (string.IsNullOrEmpty(data.SKU_ID))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000193"));
            }
            if (CommonMethod.GetDecValue(data.RECEIVED_QTY) <= decimal.Zero)
            {
                throw new BusinessException(C.R("CustomsDeclaration_000194"));
            }
        }

        private void CheckReceivingQty(v_receipt_detail_list nowData, ReceiptDetailEditDTO data, ref decimal exceedQty)
        {
            // Works out how much of data.RECEIVED_QTY the line can still take, based on the mode
            // set on the view row. RD_UDF3 gives a percentage allowance, RD_UDF1 "X" with RD_UDF4
            // gives a fixed extra quantity, and neither gives a plain expected limit. With the
            // exceed flag off, asking for more than the allowance throws; with it on,
            // data.RECEIVED_QTY is set to the allowance and exceedQty gets the rest.
            if (nowData == null)
            {
                throw new BusinessException(C.R("CustomsDeclaration_000195"));
            }
            // Rejects conflicting settings first, so only one branch below can match the row's
            // setup.
            CheckExceedReceivingSet(nowData);
            decimal percent;
            // 1. 当行允许百分比超收=true, 允许超收上限=(预期+预期*百分比), 允许收货数量=允许超收上限-已收-已拒收
            if (!string.IsNullOrEmpty(nowData.RD_UDF3))
            {
                percent = (decimal)-1;
                // RD_UDF3 must parse as a number greater than -1, otherwise the setting is
                // rejected as invalid.
                if (Decimal.TryParse(nowData.RD_UDF3, out percent) && percent > (decimal)-1)
                {
                    // For example, expected 100 with RD_UDF3 "10", received 30 and rejected 5
                    // gives a cap of 110 and an allowance of 75. A request of 80 then either
                    // throws or becomes 75 with an exceedQty of 5.
                    var uplimit = CommonMethod.GetDecPlus(nowData.EXPECTED_QTY, percent / 100 * nowData.EXPECTED_QTY);
                    var boolQty = CommonMethod.GetDecReduce(uplimit, nowData.RECEIVED_QTY, nowData.REJECTED_QTY);
                    if (!_isExceedReceiving)
                    {
                        if (data.RECEIVED_QTY > boolQty)
                        {
                            throw new BusinessException(C.R("CustomsDeclaration_000196"));
                        }
                    }
                    else
                    {
                        exceedQty = CommonMethod.GetDecReduce(data.RECEIVED_QTY, boolQty);
                        data.RECEIVED_QTY = CommonMethod.GetDecValue(boolQty);
                    }
                }
                else
                {
                    throw new BusinessException(C.R("CustomsDeclaration_000197"));
                }
            }
            // 2. 当行允许固定包装超收=X, 允许超收上限=(预期+允许的量), 允许收货数量=允许超收上限-已收-已拒收
            else if (!string.IsNullOrEmpty(nowData.RD_UDF1))
            {
                // RD_UDF1 is compared to "X" after trimming and upper-casing; any other non-empty
                // value skips every quantity check in this method.
                if (nowData.RD_UDF1.Trim().ToUpper() == "X")
                {
                    var surplus = (decimal)-1;
                    // RD_UDF4 is the fixed extra quantity above expected and must parse as a
                    // number greater than -1.
                    if (!string.IsNullOrEmpty(nowData.RD_UDF4) && Decimal.TryParse(nowData.RD_UDF4, out surplus) && surplus > (decimal)-1)
                    {
                        var uplimit = CommonMethod.GetDecPlus(nowData.EXPECTED_QTY, surplus);
                        var boolQty = CommonMethod.GetDecReduce(uplimit, nowData.RECEIVED_QTY, nowData.REJECTED_QTY);
                        if (!_isExceedReceiving)
                        {
                            if (data.RECEIVED_QTY > boolQty)
                            {
                                throw new BusinessException(C.R("CustomsDeclaration_000198"));
                            }
                        }
                        else
                        {
                            exceedQty = CommonMethod.GetDecReduce(data.RECEIVED_QTY, boolQty);
                            data.RECEIVED_QTY = CommonMethod.GetDecValue(boolQty);
                        }

                    }
                    else
                    {
                        // 如果是允许超收则自动添加少收的部分
                        if (_isExceedReceiving)
                        {
                            // Without a usable RD_UDF4, the exceed flag caps at expected minus
                            // received and rejected; with the flag off, this case applies no
                            // limit.
                            var boolQty = CommonMethod.GetDecReduce(nowData.EXPECTED_QTY, nowData.RECEIVED_QTY, nowData.REJECTED_QTY);
                            exceedQty = CommonMethod.GetDecReduce(data.RECEIVED_QTY, boolQty);
                            data.RECEIVED_QTY = CommonMethod.GetDecValue(boolQty);
                        }
                    }
                }
            }
            // 3. 不允许超收, 则允许收货数量=预期-已收-已拒收
            else
            {
                // Plain mode: expected 100, received 60 and rejected 0 leave 40. A request of 50
                // then throws, or becomes 40 with an exceedQty of 10.
                var boolQty = CommonMethod.GetDecReduce(nowData.EXPECTED_QTY, nowData.RECEIVED_QTY, nowData.REJECTED_QTY);
                if (!_isExceedReceiving)
                {
                    if (data.RECEIVED_QTY > boolQty)
                    {
                        throw new BusinessException(C.R("CustomsDeclaration_000200"));
                    }
                }
                else
                {
                    exceedQty = CommonMethod.GetDecReduce(data.RECEIVED_QTY, boolQty);
                    data.RECEIVED_QTY = CommonMethod.GetDecValue(boolQty);
                }
            }
        }

        private void CheckExceedReceivingSet(v_receipt_detail_list data)
        {
            // The three combinations reduce to RD_UDF3 being set together with RD_UDF4 or RD_UDF1.
            // A percentage allowance therefore cannot be combined with the fixed-quantity
            // settings, while RD_UDF4 with RD_UDF1 and no RD_UDF3 passes.
            if ((!string.IsNullOrEmpty(data.RD_UDF4) && !string.IsNullOrEmpty(data.RD_UDF3) && !string.IsNullOrEmpty(data.RD_UDF1))
                || (!string.IsNullOrEmpty(data.RD_UDF4) && !string.IsNullOrEmpty(data.RD_UDF3) && string.IsNullOrEmpty(data.RD_UDF1))
                || (string.IsNullOrEmpty(data.RD_UDF4) && !string.IsNullOrEmpty(data.RD_UDF3) && !string.IsNullOrEmpty(data.RD_UDF1)))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000201"));
            }
        }
    }
}
