/*
 * Confirms a nullable quantity on one transfer line and names the lot attributes to transfer to as
 * an InvtransferDetailToData.
 */
using SCM.WMS7.DTO.Other;
namespace SCM.WMS7.DTO.CustomsDeclaration.ZALMEVO
{
    public class InvTransferConfirmDTO
    {
        public decimal? LINE_ID { get; set; }
        public decimal? TRANSFER_CONFIRM_QTY { get; set; }
        public InvtransferDetailToData TRANSFER_TO_LOT_ATTRIBUTE { get; set; }
    }
}
