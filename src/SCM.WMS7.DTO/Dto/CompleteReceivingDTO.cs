/*
 * Reports a received quantity for a SKU with an optional produce date; RECEIVE_QTY is
 * non-nullable, so it is 0 if not set.
 */
using System;
namespace SCM.WMS7.DTO.Dto
{
    public class CompleteReceivingDTO
    {
        public decimal RECEIVE_QTY { get; set; }
        public string SKU_ID { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
    }
}
