using System;

namespace SCM.WMS7.DTO.Customization.SOLRILIO
{
    /// <summary>
    /// The tt_transfer_order row as the UI edits and lists it (registered against tt_transfer_order with AddModelDto in RegisterOraModel).
    /// </summary>
    public class TTTransferOrderQueryDTO
    {
        public string APPROVER { get; set; }
        public DateTime? APPROVER_TIME { get; set; }
        public string TRANSFER_ORDER_ID { get; set; }
        public string TRANSFER_OUT_COMPANY { get; set; }
        public string TRANSFER_STATUS_SC { get; set; }
    }
}
