/*
 * Lists one vas_order_detail line's values as settable properties with no logic. It tracks
 * VasOrderDetailEditDTO1 field for field but adds LOT_ATTR01 and VOD_UDF1.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    /// <summary>
    /// A vas_order_detail line as the user edits it: SaveVasOrderDetail and VasOrderProcessService.CreateDetail map it onto the line (Mapper.Map(detailEditDTO, detail)) and the stock-up maps lines onto it (Map&lt;vas_order_detail, VasOrderDetailEditDTO&gt;), so it carries the table's columns; LINE_ID stays a decimal (SaveVasOrderDetail gives it the next line number, a decimal) and LOT_ATTR01 is the lot attribute SaveVasSkuBom sets.
    /// </summary>
    public class VasOrderDetailEditDTO
    {
        public string BATCH_ID { get; set; }
        public decimal? CANCEL_QTY { get; set; }
        public string CASE_ID { get; set; }
        public string CUST_CODE_ID { get; set; }
        public string EA_UOM_ID { get; set; }
        public string EDIT_PERSON { get; set; }
        public DateTime? EDIT_TIME { get; set; }
        public string HOST_COMPANY_CODE { get; set; }
        /// <summary>
        /// INV_QTY is a required decimal that reads 0 when unset. The other quantities (CANCEL_QTY,
        /// PACK_QTY, STOCKUP_QTY and the VAS quantities) are nullable and stay null when unset.
        /// </summary>
        public decimal INV_QTY { get; set; }
        public decimal LINE_ID { get; set; }
        public string LOC_ID { get; set; }
        /// <summary>
        /// LOT_ATT01 to LOT_ATT12 are a separate set from LOT_ATTR01 below. The names differ by one
        /// letter, so a name-based map treats them as different values.
        /// </summary>
        public string LOT_ATT01 { get; set; }
        public string LOT_ATT02 { get; set; }
        public string LOT_ATT03 { get; set; }
        public string LOT_ATT04 { get; set; }
        public string LOT_ATT05 { get; set; }
        public string LOT_ATT06 { get; set; }
        public string LOT_ATT07 { get; set; }
        public string LOT_ATT08 { get; set; }
        public string LOT_ATT09 { get; set; }
        public string LOT_ATT10 { get; set; }
        public string LOT_ATT11 { get; set; }
        public string LOT_ATT12 { get; set; }
        public string LOT_ATTR01 { get; set; }
        public string LOT_ID { get; set; }
        public string LPN_ID { get; set; }
        public decimal? OMS_LINE_ID { get; set; }
        public string OMS_VAS_ID { get; set; }
        public string ORDER_ID { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        public string ORDER_TYPE { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public decimal? STOCKUP_QTY { get; set; }
        /// <summary>
        /// Both status codes, this one and VAS_STATUS_SC, are plain ints. An unset status therefore
        /// reads 0 and can't be told apart from a status of 0.
        /// </summary>
        public int STOCKUP_STATUS_SC { get; set; }
        public string TS { get; set; }
        public string UDF01 { get; set; }
        public string UDF02 { get; set; }
        public string UDF03 { get; set; }
        public string UDF04 { get; set; }
        public string UDF05 { get; set; }
        public string UOM_ID { get; set; }
        public decimal? VASED_QTY { get; set; }
        public decimal? VAS_ALLOCATED_QTY { get; set; }
        public string VAS_ORDER_ID { get; set; }
        public string VAS_ORDER_TYPE { get; set; }
        public decimal? VAS_PICKED_QTY { get; set; }
        public decimal? VAS_QTY { get; set; }
        public int VAS_STATUS_SC { get; set; }
        /// <summary>
        /// VOD_UDF1 is the only UDF outside UDF01 to UDF05. Together with LOT_ATTR01, it is one of
        /// the two fields VasOrderDetailEditDTO1 lacks, so values held there are not carried by
        /// that type.
        /// </summary>
        public string VOD_UDF1 { get; set; }
        public string WAVE_NO { get; set; }
        public string WH_ID { get; set; }
    }
}
