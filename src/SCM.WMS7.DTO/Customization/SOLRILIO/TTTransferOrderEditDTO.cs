/*
 * Edits a transfer order header: its identifier, its status code, and the companies and department
 * on each side.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization.SOLRILIO
{
    public class TTTransferOrderEditDTO
    {
        public string TRANSFER_IN_COMPANY { get; set; }
        public string TRANSFER_IN_DEPARTMENT { get; set; }
        public string TRANSFER_ORDER_ID { get; set; }
        public string TRANSFER_OUT_COMPANY { get; set; }
        public string TRANSFER_STATUS_SC { get; set; }
    }
}
