/*
 * Holds one SKU quantity line of a packing plan, with no logic. It carries PACKING_PLAN_GUID and
 * ORDER_LINE_ID, both separate from its own GUID.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class TallyPackingPlanDetailEditDTO
    {
        public string GUID { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        public string PACKING_PLAN_GUID { get; set; }
        /// <summary>
        /// PACKING_QTY is nullable, so an unset quantity is null, not 0.
        /// </summary>
        public decimal? PACKING_QTY { get; set; }
        public string WORK_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string UOM_ID { get; set; }
    }
}
