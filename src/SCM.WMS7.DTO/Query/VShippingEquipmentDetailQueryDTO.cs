/*
 * Holds one shipping-equipment detail line. Its per-line ORDER_QTY, ALLOCATED_QTY, PICKED_QTY and
 * SHIPPED_QTY and their TOTAL_ counterparts are all nullable. SED_LINE_ID is a non-nullable
 * decimal that reads 0 when unset.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class VShippingEquipmentDetailQueryDTO
    {
        public decimal? ALLOCATED_QTY { get; set; }
        public string AREA_ID { get; set; }
        public string EQIPMENT_STATUS { get; set; }
        public string EQIPMENT_STATUS_CODE { get; set; }
        public string EQUIPMENT_NO { get; set; }
        public string LOT_ATTR02 { get; set; }
        public decimal? ORDER_QTY { get; set; }
        public string ORDER_TYPE_CODE { get; set; }
        /// <summary>
        /// PICKED_QTY and SHIPPED_QTY are nullable, so a remainder PICKED_QTY - SHIPPED_QTY is null
        /// when either is null; with 8 and 5 it is 3.
        /// </summary>
        public decimal? PICKED_QTY { get; set; }
        public decimal SED_LINE_ID { get; set; }
        public decimal? SHIPPED_QTY { get; set; }
        public string SHIPPING_EQUIPMENT_UDF18 { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public decimal? TOTAL_ALLOCATED_QTY { get; set; }
        public decimal? TOTAL_PICKED_QTY { get; set; }
        public decimal? TOTAL_SHIPPED_QTY { get; set; }
    }
}
