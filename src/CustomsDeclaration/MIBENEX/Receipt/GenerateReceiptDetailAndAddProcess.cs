/*
 * Adds one new receipt detail line for a given SKU, quantity and lot to a cached receipt. Init
 * supplies the receipt data and line values and must run before AddReceiptDetails. The line is
 * built as a single DTO and handed to the receipt process service in "new" mode. The result maps
 * each detail the service then holds to its expected quantity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Repository.Imp;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.DTO;

namespace SCM.WMS7.Service.CustomsDeclaration.MIBENEX.Receipt
{
    public class GenerateReceiptDetailAndAddProcess
    {
        private CacheReceiptRelatedData _relatedData;
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public GenerateReceiptDetailAndAddProcess(Quantum.Framework.IWmsWorkContext unity, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.unitOfWorkWrap = unitOfWorkWrap;
            this.processService = unity.Resolve<IReceiptProcessService>();
        }
        private IReceiptProcessService processService;
        private string skuId;
        private decimal qty;
        private LotAttributeEditDTO lotData;
        public void Init(CacheReceiptRelatedData relatedData, string skuId, decimal qty,LotAttributeEditDTO lot)
        {
            _relatedData = relatedData;
            this.skuId = skuId;
            this.qty = qty;
            lotData = lot;
        }

        public Dictionary<receipt_detail, decimal> AddReceiptDetails()
        {
            // The receipt must exist; otherwise the inbound-order-not-found tip is raised before
            // the service is touched.
            _relatedData.GetOrder().CheckExists(SCM.WMS7.DTO.Enum.Tips.INBOUND_ORDER_NO_EXIST);
            // The service is given the same cached receipt data before attaching, so it works on
            // this receipt.
            processService.SetRelatedData(_relatedData);
            processService.AttachReceiptDetails(BuildDetails(), "new");
            
            // The dictionary covers every detail in the service's ProcessDetails, not just the one
            // built here; a null EXPECTED_QTY throws.
            return processService.ProcessDetails.ToDictionary(k => k, v => v.EXPECTED_QTY.Value);
        }
        private List<ReceiptDetailEditDTO> BuildDetails()
        {
            var dto = new ReceiptDetailEditDTO
            {
                RECEIPT_ID = _relatedData.OrderId,
                SKU_ID = skuId,
                EXPECTED_QTY = qty
            };
            // Lot values are applied through Extend after the key fields are set.
            dto.Extend(lotData);
            return new List<ReceiptDetailEditDTO> { dto };
        }
    }
}
