/*
 * Carries one replenishment confirmation in two field styles: short mixed-case fields for box,
 * pallet, locations, task and operation type, and upper-case fields for execution result, LPNs,
 * order type and sequence. Only EXECUTION_DATE_TIME is typed; Senddat and all the other fields
 * stay strings, so any parsing happens where the values are used.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization
{
    public class WcsReplenishmentConfirmDTO
    {
        public string BoxNo { get; set; }
        public string Errorcode { get; set; }
        public string FromLocno { get; set; }
        public string Guid { get; set; }
        public string ID { get; set; }
        public string Optype { get; set; }
        public string Palno { get; set; }
        public string REPLENISHMENT_ID { get; set; }
        public string Senddat { get; set; }
        public string TaskTyp { get; set; }
        public string ToLocno { get; set; }
        public string Wavedtlid { get; set; }
        public string WhId { get; set; }
        public DateTime? EXECUTION_DATE_TIME { get; set; }
        public string EXECUTION_RESULT { get; set; }
        public string EXECUTION_RESULT_CODE { get; set; }
        public string FROM_LPN { get; set; }
        public string ORDER_TYPE { get; set; }
        public string REPLENISHMENT_SEQ { get; set; }
        public string TO_LPN { get; set; }
        public string WORK_ID { get; set; }
    }
}
