/*
 * Groups a receipt, its lot template detail rows and a creation date. The list and the receipt
 * start null and must be assigned before use.
 */
using SCM.WMS7.DTO.Edit;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class MitanoReceiptDetailHistoryQueryDTO
    {
        public DateTime? CREATED_DATE { get; set; }
        public List<LotTemplateDetailQueryDTO> LotTemplateDetailList { get; set; }
        public ReceiptEditDTO RECEIPT { get; set; }
    }
}
