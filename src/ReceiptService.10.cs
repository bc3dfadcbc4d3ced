/*
 * Turns receiving requests into receipt detail history rows and hands them to the receiving
 * processor. NewReceiving and NewReceiving2 check each search, set _isPalletized from a search,
 * and build rows with DetailLpnReceiving (pallet/LPN) or DetailReceiving (line level). Receiving
 * then runs the processor once per receipt line. GetNewReceivingStatus reports completion for the
 * receipts in _nowReceivingOrderIds. CheckReciepts maps any of four order numbers onto RECEIPT_ID
 * in place, and CheckRecevingDatas rejects rows lacking an order number, a SKU or a positive
 * quantity.
 */
using Quantum.FrameWorkCore.EFEx.ExtendDbContext;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using System;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Enum;
using System.Linq;
using System.Collections.Generic;
using CommonMethod = SCM.WMS7.Service.Common.CommonMethod;
using Extensions = Quantum.FrameWorkCore.Utility.Extensions;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inbound;
using System.Reflection;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service {
    public partial class ReceiptService : BaseService, IReceiptService {

        //托盘收货
        private List<ReceiptDetailHistoryEditDTO> DetailLpnReceiving(ReceivingDataDTO searchDto,ReceivingDataDTO toSaveDto, bool isStrSplitMatching) {
            // The search DTO is mapped onto receipt_detail_lpn columns to build the where clause;
            // isStrSplitMatching is passed through to that mapping.
            SearchParameters searchParameters = new SearchParameters(); 
            SCM.WMS7.Service.Common.CommonMethod.GetSqlWhereByModel<ReceivingDataDTO, receipt_detail_lpn>(searchParameters, searchDto, "", false, false, false, isStrSplitMatching);
            // Only LPNs not yet received are candidates, and a null IS_RECEIVED counts as not
            // received.
            var systemLpnLists = _repo.GetQueryableByQuery<receipt_detail_lpn>(x => true).Where(searchParameters.QueryModel).Where(w => w.IS_RECEIVED == "N" || w.IS_RECEIVED == null).ToList();
            if (systemLpnLists == null || !systemLpnLists.Any())
                throw new BusinessException(C.R("ReceiptService_Check10"));
            var receiptIds = systemLpnLists.Select(s => s.RECEIPT_ID).Distinct().ToList();
            var receiptLienIds = systemLpnLists.Select(s => s.RECEIPT_LINE_ID).Distinct().ToList();
            // Receipt ids and line ids are filtered independently, so rows from other id/line
            // pairs can load too; the loop below picks by the exact pair.
            var detailDatas = _repo.GetQueryableByQuery<receipt_detail>(x => receiptIds.Contains(x.RECEIPT_ID) && receiptLienIds.Contains(x.LINE_ID)).ToList();
            var detailLotDatas = _repo.GetQueryableByQuery<receipt_detail_lot>(x => receiptIds.Contains(x.RECEIPT_ID) && receiptLienIds.Contains(x.LINE_ID)).ToList();
            List<ReceiptDetailHistoryEditDTO> toSaveDtos = new List<ReceiptDetailHistoryEditDTO>();
            decimal? toReceivingQty = toSaveDto.RECEIVED_QTY;
            // When no positive quantity is requested (null, zero or negative), every matching LPN
            // is received in full and the loop never breaks early.
            bool isNumberQty = toReceivingQty > 0;
            foreach (var item in systemLpnLists) {
                // First throws if an LPN has no detail or lot row for its receipt and line.
                var detailData = detailDatas.First(f => f.RECEIPT_ID == item.RECEIPT_ID && f.LINE_ID == item.RECEIPT_LINE_ID);
                var lotData = detailLotDatas.First(f => f.RECEIPT_ID == item.RECEIPT_ID && f.LINE_ID == item.RECEIPT_LINE_ID);
                // Each LPN gives one history row, built from its detail, the LPN itself and its
                // lot.
                var nowToSaveDto = _inboundFunctiion.GenerateReceiptDetailHistory(detailData, item, lotData);
                //1.0修改系统接收数据
                item.IS_RECEIVED = "Y";
                 //设置数据
                if (toSaveDto != null) {
                    // Empty strings in the caller's data become null before its fields are copied
                    // onto the row.
                    CommonMethod.SetEmptyToNull(toSaveDto);//空字符串置空
                    // Properties whose names contain _QTY or LINE_ID are left out of the name
                    // list, so quantity and line come from the LPN row; the requested quantity is
                    // applied below.
                    nowToSaveDto.Extend(toSaveDto,null,false,null,  typeof(ReceivingDataDTO).GetProperties().Where(w=>!w.Name.Contains("_QTY")&&!w.Name.Contains("LINE_ID")).Select(s => s.Name).ToArray());
                }
                // Example: request 25 against LPNs of 10, 10, 10. The first two are taken whole
                // and leave 15, then 5. The third row is cut to 5, the remainder becomes 0 and the
                // loop stops.
                if (isNumberQty) {
                    if (toReceivingQty > nowToSaveDto.RECEIVED_QTY) {
                        toReceivingQty = CommonMethod.GetDecReduce(toReceivingQty, nowToSaveDto.RECEIVED_QTY);
                    } else {
                        nowToSaveDto.RECEIVED_QTY = toReceivingQty;
                        toReceivingQty = 0;
                    }
                }
                toSaveDtos.Add(nowToSaveDto);
                if (isNumberQty && toReceivingQty <= 0) break;
            }
            // A remainder above zero means the unreceived LPNs could not cover the requested
            // quantity.
            if (toReceivingQty > 0)
                throw new BusinessException(C.R("ReceiptService_Check9"));
            return toSaveDtos;
        }

        /// <summary>
        /// The search is checked first, then the pallet flag chooses the builder, and every built
        /// row is processed in one pass at the end.
        /// </summary>
        public  void NewReceiving(ReceivingDataDTO searchData, ReceivingDataDTO receivingData, bool isStrSplitMatching) {
            CheckReceivingSearch(searchData);
            _isPalletized = IsPalletized(searchData);
            var receivingDatas = new List<ReceiptDetailHistoryEditDTO>();
            if (_isPalletized) {
                receivingDatas.AddRange(DetailLpnReceiving(searchData, receivingData, isStrSplitMatching));
            } else {
                receivingDatas.AddRange(DetailReceiving(searchData, receivingData, isStrSplitMatching));
            }
            Receiving(receivingDatas);
        }

        /// <summary>
        /// 收货: the built receiving rows go through the receiving processor receipt line by
        /// receipt line, as DetailReceiving does (the processor saves each line).
        /// </summary>
        private void Receiving(List<ReceiptDetailHistoryEditDTO> receivingDatas)
        {
            foreach (var group in receivingDatas.GroupBy(n => new { n.RECEIPT_ID, LINE_ID = n.LINE_ID.GetValueOrDefault() }))
            {
                // The processor is shared, so SetProcessData must run for each group before its
                // Exceute call.
                receivingProc.SetProcessData(group.Key.RECEIPT_ID, group.Key.LINE_ID);
                receivingProc.Exceute(group.ToList());
            }
        }

        //批量收货
        public  void NewReceiving2(List<BtachReceivingDataParamDTO> datas, bool isStrSplitMatching) {
            if (datas == null || !datas.Any())
                throw new BusinessException(C.R("ReceiptService_Check11"));
            datas.ForEach(f => CheckReceivingSearch(f.searchData));
            // Only the first entry's search decides pallet or line receiving for the whole batch.
            _isPalletized = IsPalletized(datas.First().searchData);
            var receivingDatas = new List<ReceiptDetailHistoryEditDTO>();
            if (_isPalletized) {
                // Rows for every entry are built before any are processed, so an exception in any
                // entry stops the batch before Receiving runs.
                datas.ForEach(f => receivingDatas.AddRange(DetailLpnReceiving(f.searchData, f.saveData, isStrSplitMatching)));
            } else {
                datas.ForEach(f => receivingDatas.AddRange(DetailReceiving(f.searchData, f.saveData, isStrSplitMatching)));
            }
            Receiving(receivingDatas);
        }
        //获取收货状态
        public  List<ReceivingReturnDTO> GetNewReceivingStatus() {
            // With no tracked receipts the result is null rather than an empty list.
            if (_nowReceivingOrderIds == null || !_nowReceivingOrderIds.Any())
                return null;
            // A receipt counts as complete if its status is Received or its received total reaches
            // expected minus rejected, e.g. expected 100, rejected 5, received 95 gives true.
            return _repo.GetByQuery<receipt>(q=> _nowReceivingOrderIds.Contains(q.RECEIPT_ID),true,true).Select(s => new ReceivingReturnDTO { RECEIPT_ID = s.RECEIPT_ID, IS_COMPLETE = s.RECEIPT_STATUS_SC == ReceiptStatus.Received ? true : (s.TOTAL_RECEIVED_QTY >= CommonMethod.GetDecReduce(s.TOTAL_EXPECTED_QTY, s.TOTAL_REJECTED_QTY)) }).ToList();
        }

        private void CheckReciepts(List<ReceivingDataDTO> receivingDatas) {
            // All four kinds of order number go into one list, and a receipt is loaded if any of
            // its four number fields is in it.
            List<string> orderIds = receivingDatas.Select(s => s.RECEIPT_ID).Distinct().RemoveNull().ToList();
            orderIds.AddRange(receivingDatas.Select(s => s.EXTERNAL_RECEIPT_ID).Distinct().RemoveNull());
            orderIds.AddRange(receivingDatas.Select(s => s.PO_ID).Distinct().RemoveNull());
            orderIds.AddRange(receivingDatas.Select(s => s.INBOUND_ID).Distinct().RemoveNull());
            var systemReceipt = _repo.GetByQuery<receipt>(q => orderIds.Contains(q.RECEIPT_ID) || orderIds.Contains(q.EXTERNAL_RECEIPT_ID) || orderIds.Contains(q.PO_ID) || orderIds.Contains(q.INBOUND_ID), true, true);
            // Each non-empty number must match a loaded receipt, otherwise the call throws;
            // FirstOrDefault takes the first receipt if several share a number.
            foreach (var item in receivingDatas.GroupBy(g => g.RECEIPT_ID).Where(w => !string.IsNullOrEmpty(w.Key))) {
                var nowreceiptData = systemReceipt.FirstOrDefault(f => f.RECEIPT_ID == item.Key);
                if (nowreceiptData == null)
                    throw new BusinessException(C.R("RECEIPT_ID") + "：" + item.Key + "在系统不存在");
                //设置正确的单号
                item.ToList().ForEach(f => f.RECEIPT_ID = nowreceiptData.RECEIPT_ID);
            }
            // These loops run after the RECEIPT_ID pass and overwrite RECEIPT_ID, so a row
            // carrying several numbers ends with the receipt found by the last matching kind.
            foreach (var item in receivingDatas.GroupBy(g => g.EXTERNAL_RECEIPT_ID).Where(w => !string.IsNullOrEmpty(w.Key))) {
                var nowreceiptData = systemReceipt.FirstOrDefault(f => f.EXTERNAL_RECEIPT_ID == item.Key);
                if (nowreceiptData == null)
                    throw new BusinessException(C.R("EXTERNAL_RECEIPT_ID") + "：" + item.Key + "在系统不存在");
                //设置正确的单号
                item.ToList().ForEach(f => f.RECEIPT_ID = nowreceiptData.RECEIPT_ID);
            }
            // PO_ID groups resolve the same way, through the receipt's PO_ID field.
            foreach (var item in receivingDatas.GroupBy(g => g.PO_ID).Where(w => !string.IsNullOrEmpty(w.Key))) {
                var nowreceiptData = systemReceipt.FirstOrDefault(f => f.PO_ID == item.Key);
                if (nowreceiptData == null)
                    throw new BusinessException(C.R("PO_ID") + "：" + item.Key + "在系统不存在");
                //设置正确的单号
                item.ToList().ForEach(f => f.RECEIPT_ID = nowreceiptData.RECEIPT_ID);
            }
            // INBOUND_ID is the last pass, so its receipt wins whenever a row has one.
            foreach (var item in receivingDatas.GroupBy(g => g.INBOUND_ID).Where(w => !string.IsNullOrEmpty(w.Key))) {
                var nowreceiptData = systemReceipt.FirstOrDefault(f => f.INBOUND_ID == item.Key);
                if (nowreceiptData == null)
                    throw new BusinessException(C.R("INBOUND_ID") + "：" + item.Key + "在系统不存在");
                //设置正确的单号
                item.ToList().ForEach(f => f.RECEIPT_ID = nowreceiptData.RECEIPT_ID);
            }
        }

        //校验收货数据
        private void CheckRecevingDatas(List<ReceivingDataDTO> receivingDatas) {
            //校验参数是否都有单号
            if (receivingDatas.Any(a => string.IsNullOrEmpty(a.RECEIPT_ID) && string.IsNullOrEmpty(a.PO_ID) && string.IsNullOrEmpty(a.EXTERNAL_RECEIPT_ID) && string.IsNullOrEmpty(a.INBOUND_ID)))
                throw new BusinessException(C.R("ReceiptService_Check12"));
            //校验是否都有货品
            if (receivingDatas.Any(a => string.IsNullOrEmpty(a.SKU_ID)))
                throw new BusinessException(C.R("ReceiptService_Check13"));
            //校验收货数量
            if (receivingDatas.Any(a => a.RECEIVED_QTY <= 0))
                throw new BusinessException(C.R("ReceiptService_Check14"));
        }
    }
}
