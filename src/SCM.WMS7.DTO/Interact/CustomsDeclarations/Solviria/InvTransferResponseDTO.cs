/*
 * Response for an inventory transfer: internal and external transfer ids, target location, status
 * code, and who confirmed it and when.
 */
using System;
namespace SCM.WMS7.DTO.Interact.CustomsDeclarations.Solviria
{
    public class InvTransferResponseDTO
    {
        public string EXTERNAL_TRANSFER_ID { get; set; }
        public string TO_LOC { get; set; }
        public string TRANSFER_CONFIRM_BY { get; set; }
        /// <summary>
        /// Nullable, so the transfer date may be absent.
        /// </summary>
        public DateTime? TRANSFER_DATE { get; set; }
        public string TRANSFER_ID { get; set; }
        public string TRANSFER_STATUS_SC { get; set; }
    }
}
