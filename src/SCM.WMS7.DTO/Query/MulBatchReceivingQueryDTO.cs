/*
 * Identifies one receipt line for batch receiving by receipt id and line number, with owner, SKU
 * and LPN; LINE_ID reads 0 when unset.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class MulBatchReceivingQueryDTO
    {
        public decimal LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string RECEIPT_ID { get; set; }
        public string SKU_ID { get; set; }
        public string LPN { get; set; }
    }
}
