/*
 * Supplies the receipt detail history records for an LPN receiving run. Init hands in the received
 * lines and the shared receipt cache. GetProcessData turns each cached receipt line that has a
 * matching input entry into history records through ReceivingProcessor.GenerateRDH, passing that
 * entry's received quantity, LPN and location.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.ValidateOperation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.QUALADOR
{
    public class LpnReceivingGenerateDataProcess : SCM.WMS7.Service.Common.Processor.IDataProcessor<receipt_detail_history>, IGenerateReceiptDetailHistoryProcess
    {
        protected Lorrovex.CacheReceiptRelatedDataExtension relatedData;
        private ReceivingProcessor processor;
        private List<VReceiptDetailListQueryDTO> list;

        public LpnReceivingGenerateDataProcess(ReceivingProcessor orderProcessor, IWmsWorkContext unity)
        {
            this.processor = orderProcessor;
        }

        public void Init(List<VReceiptDetailListQueryDTO> _list, Lorrovex.CacheReceiptRelatedDataExtension _relatedData)
        {
            relatedData = _relatedData;
            this.list = _list;
        }

        public List<ReceiptDetailHistoryEditDTO> GetProcessData()
        {
            // Cached lines are preselected by LINE_ID alone; the loop below then matches each one
            // to its input entry by both receipt id and line id, using the first match.
            var lineIds = list.Select(c => c.LINE_ID).Distinct();

            var details = relatedData.GetDetails()
                    .Where(c => lineIds.Contains(c.LINE_ID))
                    .ToList();
            var result = new List<ReceiptDetailHistoryEditDTO>();

            foreach (var item in details)
            {
                var vData = list.FirstOrDefault(c => c.RECEIPT_ID == item.RECEIPT_ID && c.LINE_ID == item.LINE_ID);
                if (vData != null)
                {
                    // Empty LPN or location strings are passed as null.
                    result.AddRange(processor.GenerateRDH(item, vData.RECEIVED_QTY,
                        string.IsNullOrEmpty(vData.LPN_ID) ? null : vData.LPN_ID, 
                        string.IsNullOrEmpty(vData.LOC) ? null : vData.LOC));
                }
            }

            return result;
        }

        public void Exceute(List<receipt_detail_history> data)
        {
        }
    }
}
