/*
 * Header of a VAS order together with its lines. The lines can sit in two lists, DETAILS and
 * VasOrderDetailList, both of type VasOrderDetailEditDTO and both null until assigned.
 */
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class VasOrderEditDTO
    {
        public List<VasOrderDetailEditDTO> DETAILS { get; set; }
        public string EXTERNAL_VAS_ID { get; set; }
        public string MANUFACTURE_PLAN_ID { get; set; }
        public string OMS_VAS_ID { get; set; }
        public string ORDER_FROM_SC { get; set; }
        public string OWNER_ID { get; set; }
        public string PRODUCTION_LINE { get; set; }
        public DateTime? REQUIRE_VAS_DATE { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
        /// <summary>
        /// TOTAL_VAS_QTY is a stored decimal, and this type does not keep it in step with the
        /// quantities on the lines.
        /// </summary>
        public decimal TOTAL_VAS_QTY { get; set; }
        public string VAS_CLASS_TYPE { get; set; }
        public string VAS_LOC { get; set; }
        public string VAS_ORDER_ID { get; set; }
        public string VAS_PUTAWAY_LOC { get; set; }
        /// <summary>
        /// VAS_STATUS_SC is an int that reads 0 when unset, while REQUIRE_VAS_DATE is nullable.
        /// </summary>
        public int VAS_STATUS_SC { get; set; }
        public List<VasOrderDetailEditDTO> VasOrderDetailList { get; set; }
        public string WH_ID { get; set; }
    }
}
