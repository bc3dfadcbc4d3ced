/*
 * Turns unreceived LPN receipt lines into receipt-history records. Rows are selected by the fields
 * set on the search DTO, and the method fails if none match. It bulk-loads the matching receipt
 * detail and lot rows, then pairs each LPN row with its detail and lot to build one history DTO.
 * Fields from the save DTO can be copied onto that DTO, and the LPN row is then flagged as
 * received.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using Quantum.FrameWorkCore.ExceptionEx;


namespace SCM.WMS7.Service
{
    
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        #region 入库接收
        /// <summary>
        /// lpn收货
        /// </summary>
        /// <param name="searchDto"></param>
        /// <param name="toSaveDto"></param>
        /// <returns></returns>
        private List<ReceiptDetailHistoryEditDTO> DetailLpnReceiving(ReceiptDetailLpnEditDTO searchDto,
            ReceiptDetailLpnEditDTO toSaveDto)
        {
            //收货
            SearchParameters searchParameters = new SearchParameters();
            CommonMethod.GetSqlWhereByModel<ReceiptDetailLpnEditDTO, receipt_detail_lpn>(searchParameters, searchDto);

            // A row counts as unreceived when IS_RECEIVED is "N" or null; any other value is
            // excluded.
            var lpnDetails = _crud.GetQueryableByQuery<receipt_detail_lpn>(x => true).Where(searchParameters.QueryModel)
                .Where(w => w.IS_RECEIVED == "N" || w.IS_RECEIVED == null).ToList();
            if (lpnDetails is null || !lpnDetails.Any())
            {
                // An empty result stops the whole receipt before anything else is loaded.
                throw new BusinessException("InboundReceivingService_Check6");
            }

            //先查询出符合要求的收货数据
            var receiptIds = lpnDetails.Select(s => s.RECEIPT_ID).Distinct().ToList();
            var receiptLienIds = lpnDetails.Select(s => s.RECEIPT_LINE_ID).Distinct().ToList();
            // The receipt-id and line-id filters are applied independently, so this can also load
            // rows pairing one receipt with another's line number; the First lookups below then
            // select the exact pair.
            List<receipt_detail> receiptDetails = _crud.GetQueryableByQuery<receipt_detail>(x => receiptIds.Contains(x.RECEIPT_ID) && receiptLienIds.Contains(x.LINE_ID)).ToList();
            List<receipt_detail_lot> receiptDetailLots = _crud.GetQueryableByQuery<receipt_detail_lot>(x => receiptIds.Contains(x.RECEIPT_ID) && receiptLienIds.Contains(x.LINE_ID)).ToList();
            //记录数据日志
            List<ReceiptDetailHistoryEditDTO> detailHistories = new List<ReceiptDetailHistoryEditDTO>();
            #region 生成收货历史
            foreach (var item in lpnDetails)
            {
                // First throws if an LPN row has no matching detail, or no matching lot on the
                // next line.
                var receiptDetail = receiptDetails.First(f => f.RECEIPT_ID == item.RECEIPT_ID && f.LINE_ID == item.RECEIPT_LINE_ID);
                var receiptDetailLot = receiptDetailLots.First(f => f.RECEIPT_ID == item.RECEIPT_ID && f.LINE_ID == item.RECEIPT_LINE_ID);
                ReceiptDetailHistoryEditDTO detailHistory = _inboundFunction.GenerateReceiptDetailHistory(receiptDetail, item, receiptDetailLot);

                //覆盖收货措施
                if (toSaveDto != null)
                {
                    // Collects the save DTO's property names that contain neither "_QTY" nor
                    // "LINE_ID" and passes them to the mapper.
                    var overrideNames = typeof(ReceiptDetailLpnEditDTO).GetProperties()
                        .Where(w => !w.Name.Contains("_QTY") && !w.Name.Contains("LINE_ID"))
                        .Select(s => s.Name)
                        .ToArray();
                    SCM.WMS7.DTO.AutoMapper.Extend<ReceiptDetailHistoryEditDTO, ReceiptDetailLpnEditDTO>(detailHistory, toSaveDto, null, false, null, overrideNames);
                }

                // Set after the history is generated, so the history is built from the row's
                // unreceived state.
                item.IS_RECEIVED = "Y";
                detailHistories.Add(detailHistory);
            }
            #endregion

            return detailHistories;
        }
        #endregion
    }
}
