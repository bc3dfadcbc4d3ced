/*
 * Carries one quality detail line, linked to its header by QUALITY_ID. Every value type here is
 * nullable, LINE_ID included, so an unset line id is null rather than 0.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class QualityDetailEditDTO
    {
        public string GUID { get; set; }
        public string INV_CODE { get; set; }
        public decimal? LINE_ID { get; set; }
        public DateTime? LPN_SKU_END_DATE { get; set; }
        public DateTime? LPN_SKU_START_DATE { get; set; }
        public string MACHINE_NUMBER { get; set; }
        public string ORDER_STATUS_SC { get; set; }
        public string PRODUCTION_TEAM { get; set; }
        public string QUALITY_ID { get; set; }
        public decimal? TRANSFER_QTY { get; set; }
    }
}
