/*
 * Copies an existing inbound receipt into a new one keyed by a lot string, receives that lot's
 * pack barcodes against the copy, and reports gaps in the barcode sequence numbers.
 * DorleTixCopyReceiptInfo must run first for a lot, because it stores the lot in WAREHOUSE_REF and
 * ConfirmReceivingFor finds its receipt by that field. Receiving takes up to backqty barcodes of
 * the lot that have EDI_SYNC_FLG "N", ordered by B_UDF3. It turns each barcode into a copy of one
 * open receipt line, with the quantity read from the barcode, and then flags the barcode "Y".
 * GetSkipNumberList selects the same barcodes to find missing sequence numbers.
 */
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Loggers;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DorletixService : BaseService, IDorletixService, IAppService
    {
        /// <summary>
        /// DorleTix业务拷贝一Key收货
        /// </summary>
        /// <param name="id">拷贝的入库单ID</param>
        /// <param name="lot">流水号</param>
        public string DorleTixCopyReceiptInfo(string id, string lot)
        {
            // Collects the message element of each SaveReceipt result; an empty msg counts as
            // success and triggers the operation log at the end.
            string msg = string.Empty;
            InboundInfoService receiptAction = _unity.Resolve<InboundInfoService>();

            List<object> receiptlist = new List<object>();
            //拷贝的入库单
            ReceiptEditDTO receiptdto = new ReceiptEditDTO();
            CrudRepository<receipt> Receiptrepo = _unity.Resolve<CrudRepository<receipt>>();
            CrudRepository<lot_attribute> LotAttributeRepo = _unity.Resolve<CrudRepository<lot_attribute>>();
            CrudRepository<owner> ownerRepo = _unity.Resolve<CrudRepository<owner>>();
            CrudRepository<receipt_udf> ReceiptUdfRepo = _unity.Resolve<CrudRepository<receipt_udf>>();
            CrudRepository<receipt_detail> ReceiptDetailRepo = _unity.Resolve<CrudRepository<receipt_detail>>();
            var ReceiptDetailLotRepo = _unity.Resolve<CrudRepository<receipt_detail_lot>>();
            var ReceiptDetailUdfRepo = _unity.Resolve<CrudRepository<receipt_detail_udf>>();
            var commonmethod = _unity.Resolve<InboundCommonMethod>();


            // A receipt already tagged with this lot stops the copy and returns null, not an empty
            // string, so the same lot cannot be copied twice.
            if (Receiptrepo.Get(g => g.WAREHOUSE_REF == lot) != null)
            {
                return null;
            }

            receipt fromreceipt = Receiptrepo.GetByID(id);
            var LotAttributeInfo = LotAttributeRepo.GetByQuery(x => x.RECEIPT_ID == id, true).FirstOrDefault();
            // Each Map call fills the same DTO from a different source record: header, transport,
            // trade partner and then the receipt UDF row.
            WmsAutoMapper.Mapper.Map(fromreceipt, receiptdto);
            WmsAutoMapper.Mapper.Map(fromreceipt.receipt_transport, receiptdto);
            WmsAutoMapper.Mapper.Map(fromreceipt.receipt_trade_partner, receiptdto);
            var receiptUdfModel = ReceiptUdfRepo.GetByID(id);
            WmsAutoMapper.Mapper.Map(receiptUdfModel, receiptdto);
            var ownerModel = ownerRepo.GetByID(fromreceipt.OWNER_ID);

            //收货明细
            List<ReceiptDetailEditDTO> tdList = new List<ReceiptDetailEditDTO>();
            var receiptdetails = ReceiptDetailRepo.GetByQuery(q => q.RECEIPT_ID == id, true);

            // Each source line is rebuilt from three rows found by receipt id plus LINE_ID: the
            // line itself, its lot row and its UDF row.
            foreach (var item in receiptdetails)
            {
                ReceiptDetailEditDTO receiptDetail = new ReceiptDetailEditDTO();
                WmsAutoMapper.Mapper.Map(item, receiptDetail);

                var itemlot = ReceiptDetailLotRepo.GetByID(id, item.LINE_ID);
                WmsAutoMapper.Mapper.Map(itemlot, receiptDetail);
                var itemudf = ReceiptDetailUdfRepo.GetByID(id, item.LINE_ID);
                WmsAutoMapper.Mapper.Map(itemudf, receiptDetail);

                // The lot is appended only to a non-empty external id, so lines without one stay
                // empty.
                if (!string.IsNullOrEmpty(receiptDetail.EXTERNAL_RECEIPT_ID))
                {
                    receiptDetail.EXTERNAL_RECEIPT_ID += lot;
                }

                // Received, palletized, rejected and pre-QC quantities and the LPN and case are
                // cleared, so the copied line starts unreceived.
                receiptDetail.PALLETIZED_QTY = 0;
                receiptDetail.RECEIVED_QTY = 0;
                receiptDetail.REJECTED_QTY = 0;
                receiptDetail.PREQC_QTY = 0;
                receiptDetail.LPN_ID = string.Empty;
                receiptDetail.CASE_ID = string.Empty;
                receiptDetail.RECEIPT_DATE = null;
                receiptDetail.DISTRIBUTE_STATUS_SC = ProcessStatus.New;

                // 包数 = 计算得出的包数(预期箱数 / 每包箱数) 
                receiptDetail.EXPECTED_QTY = receiptDetail.EXPECTED_QTY / CommonMethod.GetDecValue(receiptDetail.PACK_QTY);
                // Worked example for the division above: EXPECTED_QTY 120 with PACK_QTY 12 is
                // stored as 10.
                receiptDetail.RECEIPT_STATUS_SC = ReceiptStatus.New.ToString();

                tdList.Add(receiptDetail);
            }

            receiptdto.ReceiptDetailList = tdList;
            // The new id is the owner's ASN prefix, or an empty prefix when the owner is not
            // found, followed by the next value of the "RECEIPT" sequence.
            receiptdto.RECEIPT_ID = (ownerModel != null ? ownerModel.ASN_ALPHA_PREFIX : "") + NextNumGenService.GetInstance().GenNextNumStr("RECEIPT");

            receiptdto.RECEIPT_STATUS_SC = ReceiptStatus.New.ToString();
            receiptdto.RECEIPT_FROM_SC = "FromManual";
            // If the source has no external id, C# string concatenation leaves just the lot.
            // EXTERNAL_RECEIPT_ID2 keeps the source receipt id, which links the copy back to it.
            receiptdto.EXTERNAL_RECEIPT_ID += lot;
            receiptdto.EXTERNAL_RECEIPT_ID2 = fromreceipt.RECEIPT_ID;
            receiptdto.INBOUND_ID = string.Empty;

            // Header totals and dates are reset so the copy carries none of the source's received
            // or billed figures.
            receiptdto.TOTAL_AMOUNT = decimal.Zero;
            receiptdto.TOTAL_EXPECTED_QTY = decimal.Zero;
            receiptdto.TOTAL_GROSS_WGT = decimal.Zero;
            receiptdto.TOTAL_NET_WGT = decimal.Zero;
            receiptdto.TOTAL_PUTAWAY_QTY = decimal.Zero;
            receiptdto.TOTAL_RECEIVED_QTY = decimal.Zero;
            receiptdto.TOTAL_REJECTED_QTY = decimal.Zero;
            receiptdto.TOTAL_VOLUME = decimal.Zero;
            receiptdto.RECEIPT_DATE = null;
            receiptdto.EXPENSE_CHARGE_DATE = null;

            receiptdto.PT_STATUS_SC = CommonStatus.New.ToString();
            receiptdto.IS_APPOINTMENT = "N";
            receiptdto.ACTUAL_ARRIVAL_DATE = null;
            receiptdto.ARRIVAL_CONFIRM_DATE = null;
            receiptdto.CLOSED_DATE = null;
            // This tag is what both the duplicate check above and ConfirmReceivingFor look up.
            receiptdto.WAREHOUSE_REF = lot;

            receiptlist.Add(receiptdto);

            // The one DTO is saved as a single-item list.
            List<object> receiptEntityList = receiptAction.SaveReceipt(string.Empty, receiptlist, _unity, null, false, null, true);

            if (receiptEntityList != null && receiptEntityList.Count > 0)
            {
                // Each result entry is read as a list whose second element holds a message; null
                // messages add nothing.
                foreach (List<object> o in receiptEntityList)
                {
                    msg += o[1]?.ToString();
                }
            }

            if (string.IsNullOrEmpty(msg))
            {
                // Runs only when no message came back. It records an operation against the source
                // receipt id, not the new one.
                receiptAction.ReceiptOperation(id, C.R("BillingService_000085"), C.R("InboundInfoService_000001"), null);
            }

            return msg;
        }

        /// <summary>
        /// An empty barcode passes without checks. Otherwise the barcode must exist in
        /// tt_dorletix_pack_barcode and must not already be flagged "Y".
        /// </summary>
        public void CheckBarcode(string BARCODE_ID)
        {
            if (string.IsNullOrEmpty(BARCODE_ID))
            {
                return;
            }

            var barcodemodel = _repo.GetByID<tt_dorletix_pack_barcode>(BARCODE_ID);
            if (barcodemodel == null)
            {
                throw new BusinessException(C.R("该条码" + BARCODE_ID + "在条码库中不存在"));
            }

            if (barcodemodel.EDI_SYNC_FLG == "Y")
            {
                throw new BusinessException( C.R("该条码已收货"));
            }
        }

        //收货实现
        public void ConfirmReceivingFor(string receiptid, string loc, int backqty, string lot, string barcode)
        {
            // Validates the scanned barcode only. The barcodes actually received are picked by the
            // query below and may not include it.
            this.CheckBarcode(barcode);

            //0.前置参数获取
            receipt receiptmodel = _repo.GetByQuery<receipt>(x => x.WAREHOUSE_REF == lot, true, true).FirstOrDefault();

            if (receiptmodel == null)
            {
                throw new BusinessException("未获取到入库单信息");
            }

            var locationmodel = _repo.Get<location>(g => g.LOC == loc);

            if (locationmodel == null)
            {
                throw new BusinessException($"货位:[{loc}]在系统汇总不存在");
            }
            if (locationmodel.IS_ACTIVE != "Y")
            {
                throw new BusinessException($"货位:[{loc}]已失效");
            }

            // loc is replaced by the stored LOC value, so the capacity query and the receiving
            // records use the database's form of the code.
            loc = locationmodel.LOC;

            // Same selection as GetSkipNumberList. With backqty 0 or no unused barcodes of the
            // lot, the list is empty and the next check throws.
            List<tt_dorletix_pack_barcode> barcodemodellist = _repo.GetByQuery<tt_dorletix_pack_barcode>(x => x.EDI_SYNC_FLG == "N" && x.BARCODE_ID.Length >= 14 && x.B_UDF2 == lot, true).OrderBy(o => o.B_UDF3).Take(backqty).ToList();

            if (!barcodemodellist.Any())
            {
                throw new BusinessException("没有可收货的条码信息");
            }
            List<string> itemcodelist = barcodemodellist.Select(x => x.BARCODE_ID.Substring(0, 10)).ToList();

            //入库单待收明细
            receipt_detail receiptDetailmodel = _repo.GetByQuery<receipt_detail>(x => x.RECEIPT_ID == receiptmodel.RECEIPT_ID && (x.RECEIPT_STATUS_SC == 10 || x.RECEIPT_STATUS_SC == 35), true).FirstOrDefault();

            if (receiptDetailmodel == null)
            {
                throw new BusinessException("未获取到入库明细");
            }

            //符合条件的明细1
            List<receipt_detail> receiptDetailList = new List<receipt_detail>();

            //符合条件的明细2
            List<ReceiptDetailHistoryEditDTO> receiptDetailHistoryEditList;

            //待收的唯一性维度need
            List<OrderDetailAction> orderactionlist = new List<OrderDetailAction>()
            {
                new OrderDetailAction()
                {
                    OrderId=receiptmodel.RECEIPT_ID,
                    LineIds=new List<decimal>() { receiptDetailmodel.LINE_ID}
                }
            };

            foreach (var tt_dorletix_pack_barcode in barcodemodellist)
            {
                if (tt_dorletix_pack_barcode.BARCODE_ID.Length < 14)
                {
                    throw new BusinessException(string.Format("{0}包条码信息错误", tt_dorletix_pack_barcode.BARCODE_ID));
                }

                var itemReceiptDetail = new receipt_detail();

                // Each barcode gets its own copy of the template line, so every barcode becomes a
                // separate receiving record.
                WmsAutoMapper.Mapper.Map(receiptDetailmodel, itemReceiptDetail);
                // The last five characters are the quantity. Example: a barcode ending "00025"
                // yields 25, while "00000" or a non-numeric tail throws.
                string backqtyitem = tt_dorletix_pack_barcode.BARCODE_ID.Substring(tt_dorletix_pack_barcode.BARCODE_ID.Length - 5, 5);

                if (Decimal.TryParse(backqtyitem, out decimal qty) && qty > 0)
                {
                    itemReceiptDetail.RECEIVED_QTY = qty;
                }
                else
                {
                    throw new BusinessException(string.Format("{0}无法转化为收获数量", backqtyitem));
                }

                // The first ten characters become the LPN, so barcodes that share that prefix land
                // on the same LPN.
                itemReceiptDetail.LPN_ID = tt_dorletix_pack_barcode.BARCODE_ID.Substring(0, 10);

                receiptDetailList.Add(itemReceiptDetail);
            }

            receiptDetailHistoryEditList = this.GenerateRDH(receiptDetailList, loc);

            // Every generated record is tagged with the lot.
            receiptDetailHistoryEditList.ForEach(s => s.LOT = lot);

            // Capacity check, run only when the location sets a positive limit. It counts the
            // distinct LPNs already holding stock there, leaving out those being received, and
            // adds the new distinct LPNs. Example: limit 5, 3 other LPNs present and 3 new ones
            // gives 6, so it throws.
            if (locationmodel.MAX_LPN_QTY != null && locationmodel.MAX_LPN_QTY > 0)
            {
                List<string> lpnIds = receiptDetailHistoryEditList.Select(s => s.LPN_ID).Distinct().ToList();

                int CurrentLocQty = _repo.GetQueryableByQuery<inv_lot_loc_lpn_case>(d => d.LOC == loc && !lpnIds.Contains(d.LPN_ID) && d.LPN_ID != DataNull.TheNull && d.INV_QTY > decimal.Zero, false).Select(d => d.LPN_ID).Distinct().Count() + lpnIds.Count;

                if (CurrentLocQty > locationmodel.MAX_LPN_QTY)
                {
                    throw new BusinessException("收货托盘量超出货位托盘限制");
                }
            }

            // The lock is taken before the transaction opens and is released only when the using
            // block ends, after the commit or rollback.
            using (FunctionStatusProxyService.QuantumLockManagerProxy lockOperator = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Receiving", orderactionlist))
            {
                lockOperator.SetWhId(CommonMethod.GetWhGid(_unity));

                lockOperator.Lock();

                // The transaction is opened on the unit of work's own context, so the processor's
                // writes and the barcode and location updates commit or roll back together.
                var beginTransaction = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);

                ReceivingProcessor receivingProcessorImp = _unity.Resolve<ReceivingProcessor>();

                try
                {
                    receivingProcessorImp.SetIsAutoCommit(true);
                    receivingProcessorImp.SetProcessData(receiptDetailHistoryEditList);
                    receivingProcessorImp.Exceute(receiptmodel.RECEIPT_ID);

                    //收货后标记条码已使用
                    foreach (var item in barcodemodellist)
                    {
                        item.EDI_SYNC_FLG = "Y";
                        _repo.Update(item);
                    }

                    // 清空正在操作的货位
                    string userid = UserContext.GetLoginUser().UserID;
                    var operationLocationList = _repo.GetByQuery<location>(q => q.LOCATION_UDF3 == userid, true);

                    if (operationLocationList.Any())
                    {
                        operationLocationList.ForEach(f => f.LOCATION_UDF3 = null);
                    }

                    // The unit of work is committed before the database transaction that wraps it.
                    _unitofWork.Commit(true);
                    beginTransaction.Commit();
                }
                catch (Exception)
                {
                    // A failed rollback is only logged at debug level, so the bare throw still
                    // rethrows the original receiving error with its stack.
                    try
                    {
                        _unitofWork.Reset();
                        beginTransaction.Rollback();
                    }
                    catch (Exception ex1)
                    {
                        LogEx.LogDebug(ex1.Message);
                    }

                    throw;
                }
                finally
                {
                    beginTransaction?.Dispose();
                }
            }
        }

        public List<string> GetSkipNumberList(int backqty, string lot) {

            // Takes the 4-digit sequence at characters 6–9 of each unused barcode in the batch
            // with at least 14 characters.
            // The values are de-duplicated and sorted, then every gap is reported. Example: 0003,
            // 0004, 0007 returns 0005 and 0006.
            List<int> number1 = _repo.GetByQuery<tt_dorletix_pack_barcode>(x => x.EDI_SYNC_FLG == "N" && x.BARCODE_ID.Length >= 14 && x.B_UDF2 == lot, true).OrderBy(o => o.B_UDF3).Take(backqty).ToList()
                .Select(x => Convert.ToInt32(x.BARCODE_ID.Substring(6, 4))).ToList();

            // Take(backqty) is applied before de-duplication, so only the first backqty barcodes
            // by B_UDF3 are examined. Convert.ToInt32 throws if the four characters are not
            // digits.
            number1 = number1.Distinct().OrderBy(x=>x).ToList();

            List<string> result = new List<string>();

            // Consecutive pairs are compared, so fewer than two distinct numbers give an empty
            // list.
            for (int i = 0; i < number1.Count - 1; i++)
            {
                int difference = number1[i + 1] - number1[i];

                if (difference > 1)
                {
                    for (int j = 1; j < difference; j++)
                    {
                        // Padding restores the four-digit form, so a missing 5 is reported as
                        // "0005".
                        result.Add((number1[i] + j).ToString().PadLeft(4, '0'));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 生成收货记录: the receiving records of the lines, each for its RECEIVED_QTY (set by the
        /// caller), at the given location, as ReceiptService builds them.
        /// </summary>
        private List<ReceiptDetailHistoryEditDTO> GenerateRDH(List<receipt_detail> details, string loc = null)
        {
            var rdh = new List<ReceiptDetailHistoryEditDTO>();
            // A single processor builds the records for all lines, and they are appended in line
            // order.
            var rpro = _unity.Resolve<ReceivingProcessor>();
            foreach (var rdDetail in details)
            {
                rdh.AddRange(rpro.GenerateRDH(rdDetail, rdDetail.RECEIVED_QTY, locId: loc));
            }
            return rdh;
        }
    }
}
