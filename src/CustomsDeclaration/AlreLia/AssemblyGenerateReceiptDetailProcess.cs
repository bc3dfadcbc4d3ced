/*
 * Expands each assembly detail into new receipt-detail edit DTOs, one per assembly pick detail,
 * once the stored lot still matches. Init must run before GetProcessData, because Init registers
 * the receipt with the shared cache that supplies each line's lot and the order id.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.CustomsDeclaration.AlreLia;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailProcess;
using System.Collections.Generic;
using SCM.WMS7.DTO;

namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia
{
    public class AssemblyGenerateReceiptDetailProcess : IGenerateReceiptDetailProcess
    {
        private CrudRepositoryBase repo;
        private List<AssemblyGenerateReceiptDetail> assemblyDetails;
        private CacheReceiptRelatedData relatedData;

        public AssemblyGenerateReceiptDetailProcess(CacheReceiptRelatedData relatedData, CrudRepositoryBase repo)
        {
            this.relatedData = relatedData;
            this.repo = repo;
        }

        public void Init(string receiptId, List<AssemblyGenerateReceiptDetail> assemblyDetails)
        {
            relatedData.Register(receiptId);
            this.assemblyDetails = assemblyDetails;
        }

        public List<ReceiptDetailEditDTO> GetProcessData()
        {
            List<ReceiptDetailEditDTO> newDetails = new List<ReceiptDetailEditDTO>();
            foreach (var d in assemblyDetails)
            {
                // Looks up the stored lot for the receipt line that this assembly detail refers
                // to.
                var detailLot = relatedData.GetDetailLot(d.LineId);
                CheckLotIsChange(d, detailLot);
                var assemblyInvs = d.AssemblyPickDetails;
                // Expected and original quantities both take the assembled quantity, with null as
                // 0. The location is cleared and the LPN and case are set to "N/A".
                assemblyInvs.ForEach(f =>
                {
                    var detail = new ReceiptDetailEditDTO();
                    detail.Extend(f);
                    detail.ORIGINAL_QTY = f.ASSEMBLED_QTY ?? 0;
                    detail.EXPECTED_QTY = f.ASSEMBLED_QTY ?? 0;
                    detail.LOC = null;
                    detail.LPN_ID = "N/A";
                    detail.CASE_ID = "N/A";
                    newDetails.Add(detail);
                });
            }
            return newDetails;
        }

        private void CheckLotIsChange(AssemblyGenerateReceiptDetail detail, receipt_detail_lot detailLot)
        {
            // A mismatch on LOT_ATTR09 throws and stops the whole batch, so no partial list is
            // returned.
            if (detailLot.LOT_ATTR09 != detail.AssemblyDetail.LOT_ATTR09)
            {
                throw new BusinessException($"入库单{relatedData.OrderId},明细{detail.LineId},批次属性发生变化");
            }
        }
    }
}
