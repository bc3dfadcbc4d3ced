/*
 * Bundles a receipt header, its detail lines and its detail history with the receipt and owner ids
 * for one receipt operation.
 */
using SCM.WMS7.DTO.Edit;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ReceiptOperationDTO
    {
        public string OWNER_ID { get; set; }
        public ReceiptEditDTO RECEIPT { get; set; }
        /// <summary>
        /// Both lists are null until assigned, and nothing here ties their entries to RECEIPT_ID or
        /// OWNER_ID.
        /// </summary>
        public List<SCM.WMS7.DTO.Edit.ReceiptDetailEditDTO> RECEIPT_DETAIL { get; set; }
        public List<ReceiptDetailHistoryQueryDTO> RECEIPT_DETAIL_HISTORY { get; set; }
        public string RECEIPT_ID { get; set; }
    }
}
