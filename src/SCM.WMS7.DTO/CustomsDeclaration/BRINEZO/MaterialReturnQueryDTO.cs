/*
 * Holds one material return query row for a work order and SKU. Required and used quantities are
 * plain decimals, while shipped, returned, waste, overshoot and excess-use quantities are
 * nullable. MAX_CAN_RETURN_QTY and RETURN_QTY share their names with fields of MaterialReturn.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.BRINEZO
{
    public class MaterialReturnQueryDTO
    {
        public decimal? EXCEED_USE_QTY { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public decimal? HAS_RETURN_QTY { get; set; }
        public decimal? INDUSTRIAL_WASTE_QTY { get; set; }
        public decimal? MATERIAL_WASTE_QTY { get; set; }
        public decimal? MAX_CAN_RETURN_QTY { get; set; }
        public decimal? OVERSHOOT_QTY { get; set; }
        public decimal REQUIRE_QTY { get; set; }
        public string RETURN_LOC { get; set; }
        public decimal? RETURN_QTY { get; set; }
        public decimal? SHIPED_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public decimal USE_QTY { get; set; }
        public string WORK_ORDER_ID { get; set; }
    }
}
