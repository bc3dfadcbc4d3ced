/*
 * Combines an inherited receipt detail row with its parent receipt row, held in RECEIPT.
 */
using SCM.WMS7.DTO.Edit;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query.MIVETRO
{
    public class MIVETROReceiptDetailDTO : SCM.WMS7.DTO.Query.VReceiptDetailListQueryDTO
    {
        public SCM.WMS7.DTO.Query.VReceiptListQueryDTO RECEIPT { get; set; }
    }
}
