/*
 * Builds operation-history records for receiving. It runs over a set of receipt lines through one
 * shared ReceivingProcessor. SetRelatedData and SetDetails must be called before GetProcessData,
 * which flattens the records generated for every line into one list.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration.Beldebex.Inbound.BigBossOrderReceiving
{

    /// <summary>
    /// 营销物料操作记录处理-收货
    /// </summary>
    public class GenerateReceivingDetailProcess : IGenerateReceiptDetailHistoryProcess
    {
        /// <summary>
        /// One processor instance is reused for every line, so its per-line state is overwritten by
        /// each Init.
        /// </summary>
        private ReceivingProcessor _detailProcessor;
        private List<receipt_detail> _details;
        public GenerateReceivingDetailProcess(ReceivingProcessor detailProcessor)
        {
            _detailProcessor = detailProcessor;
        }

        /// <summary>
        /// Passes the receipt's cached data straight to the processor, which needs it before any
        /// line is initialised.
        /// </summary>
        public void SetRelatedData(ReceiptRelatedData relatedData)
        {
            _detailProcessor.SetRelatedData(relatedData);
        }

        public void SetDetails(List<receipt_detail> details)
        {
            _details = details;
        }

        public List<ReceiptDetailHistoryEditDTO> GetProcessData()
        {
            return _details.SelectMany(detail =>
            {
                // Init must come right before GenerateRDH because the processor is shared; ToList
                // forces each Init/GenerateRDH pair to run in line order.
                _detailProcessor.Init(detail);
                return _detailProcessor.GenerateRDH();
            }).ToList();
        }
    }
}
