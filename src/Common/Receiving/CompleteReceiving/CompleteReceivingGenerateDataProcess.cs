/*
 * Builds receipt detail history rows for a complete-receiving request. SetReceivingInfo keeps the
 * receipt id and the distinct SKU ids, and registers a filter with the cached receipt data so that
 * only this receipt's details for those SKUs in New or PartReceived status are read. For each SKU,
 * GetProcessData spreads the summed receive quantity over those details in the order the cache
 * returns them, capping each share at the detail's remaining quantity. ReceivingProcessor then
 * generates rows for each share. SetReceivingInfo must run before GetProcessData, and quantity
 * that no detail can absorb raises a BusinessException.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Common.Method;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Utils;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Receiving.CompleteReceiving
{
    public class CompleteReceivingGenerateDataProcess : IGenerateReceiptDetailHistoryProcess
    {
        private ReceivingProcessor _processor;

        private CacheReceiptRelatedData _relatedData;
        private CrudRepositoryBase _repo;
        private CompleteReceivingInfo _receivingInfo;
        private string _receiptId;
        private List<string> _skuIds;

        public CompleteReceivingGenerateDataProcess(Quantum.Framework.IWmsWorkContext unity)
        {
            _processor = unity.Resolve<ReceivingProcessor>();
            _relatedData = unity.Resolve<CacheReceiptRelatedData>();
            _repo = unity.Resolve<CrudRepositoryBase>();
        }

        public void SetReceivingInfo(CompleteReceivingInfo receivingInfo)
        {
            _receivingInfo = receivingInfo;
            _receiptId = _receivingInfo.RECEIPT_ID;
            // The filter registered by InitData reads this field, so it sees the SKU list from
            // this call.
            _skuIds = _receivingInfo.CompleteReceivingDTOS.Select(x => x.SKU_ID).Distinct().ToList();
            InitData();
        }

        private void InitData()
        {
            _relatedData.Register(_receiptId,
                x => _skuIds.Contains(x.SKU_ID) && new List<int>()
                    {
                        ReceiptStatus.New, ReceiptStatus.PartReceived
                    }.Contains(x.RECEIPT_STATUS_SC)
            );
        }

        public List<ReceiptDetailHistoryEditDTO> GetProcessData()
        {
            // Grouping by SKU sums every request line of one SKU into a single quantity before
            // that quantity is spread over the SKU's details.
            var result = _receivingInfo.CompleteReceivingDTOS.GroupBy(x => x.SKU_ID).SelectMany(x =>
                {
                    var receiptDetailHistoryEditDtos =
                        new List<ReceiptDetailHistoryEditDTO>();

                    //直接收货数量
                    var completeQty = x.Sum(y => y.RECEIVE_QTY);
                    var rds = _relatedData.GetDetails().Where(y => y.SKU_ID == x.Key).ToList();

                    var firstData = x.First();

                    foreach (var rd in rds)
                    {
                        // Stops once the SKU's quantity is fully allocated, so later details get
                        // no rows.
                        if (completeQty <= 0)
                        {
                            break;
                        }

                        var decReduce = CommonMethod.GetDecReduce(rd.EXPECTED_QTY, rd.RECEIVED_QTY);

                        // GenerateRDH takes no detail argument, so Init must bind the current
                        // detail before it is called.
                        _processor.Init(rd);

                        // Example: receiving 10 over details with 6 and 8 remaining gives 6, then
                        // 4, and the loop ends. With 6 and 3 remaining it gives 6 and 3 and leaves
                        // 1 over.
                        var completeQty2 = Math.Min(completeQty, decReduce);
                        completeQty -= completeQty2;

                        var datas = _processor.GenerateRDH(completeQty2,
                            _receivingInfo.LPN_ID, _receivingInfo.LOC);
                        // The produce date comes only from the SKU's first request line and is
                        // applied only when it is neither null nor DateTime.MinValue.
                        if (firstData.PRODUCE_DATE != null &&
                            firstData.PRODUCE_DATE != DateTime.MinValue)
                        {
                            datas.ForEach(f => f.PRODUCE_DATE = firstData.PRODUCE_DATE);
                        }

                        receiptDetailHistoryEditDtos.AddRange(datas);
                    }

                    // Leftover quantity means the request exceeds what the open details can take,
                    // and the localized message is formatted with the SKU id.
                    if (completeQty > 0)
                    {
                        throw new BusinessException(string.Format(C.R("ReceiptService_Check30"),
                            x.Key));
                    }

                    return receiptDetailHistoryEditDtos;
                })
                .ToList();
            return result;
        }
    }
}
