/*
 * Bundles a transfer header, its pick lines and its lot attributes with owner and transfer id; the
 * header and both lists are null until assigned.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class InvTransferOperationDTO
    {
        public SCM.WMS7.DTO.Edit.InvTransferEditDTO INV_TRANSFER { get; set; }
        public List<InvTransferPickDetailQueryDTO> INV_TRANSFER_PICK_DETAIL { get; set; }
        public List<LotAttributeQueryDTO> LOT_ATTRIBUTE { get; set; }
        public string OWNER_ID { get; set; }
        public string TRANSFER_ID { get; set; }
    }
}
