/*
 * Turns a map of receipt-detail LPN rows and quantities into receipt detail history records. For
 * each entry, the one shared receiving processor is re-initialised with that row's receipt and
 * line ids. It then generates records for the quantity onto the target LPN, location and case.
 * Init and SetToInvKey must both run before GetProcessData, which reads _toInvKey.CASE_ID
 * directly.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;

namespace SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailHistoryProcess
{
    using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.DetailProcessor.ReceivingProcessor;

    public class PalletizedReceivingGenerateDataProcess : IGenerateReceiptDetailHistoryProcess
    {
        private ReceivingProcessor _processor;
        private Dictionary<receipt_detail_lpn, decimal> _processData;
        private InvKeyDTO _toInvKey;
        public PalletizedReceivingGenerateDataProcess(ReceivingProcessor processor)
        {
            _processor = processor;
        }
        public void Init(Dictionary<receipt_detail_lpn, decimal> processData)
        {
            _processData = processData;
        }

        public void SetToInvKey(InvKeyDTO toInvKey)
        {
            _toInvKey = toInvKey;
        }

        public List<ReceiptDetailHistoryEditDTO> GetProcessData()
        {
            return _processData
                .SelectMany(n =>
                {
                    // The processor keeps the current receipt line as state, so Init has to come
                    // before each GenerateRDH call; the lambda runs only when ToList enumerates.
                    _processor.Init(n.Key.RECEIPT_ID, n.Key.RECEIPT_LINE_ID);
                    return _processor.GenerateRDH(n.Value, _toInvKey?.LPN_ID, _toInvKey?.LOC, null, _toInvKey.CASE_ID, n.Key);
                })
                .ToList();
        }
    }
}
