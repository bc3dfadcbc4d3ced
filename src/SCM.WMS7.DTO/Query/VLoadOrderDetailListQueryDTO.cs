/*
 * Holds one load-order detail row as plain settable properties with no logic, so every rule about
 * these values lives in the code that fills or reads them. Quantities such as PICK_QTY,
 * ACTUAL_PICK_QTY, TOTAL_QTY and UOM_QTY are non-nullable decimals, so a row that never sets them
 * reads as 0. LOAD_QTY, PACK_QTY and the weight and volume totals are nullable, so callers can
 * tell a missing value from a zero.
 */
using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>A row of v_load_order_detail_list: LoadOrderService.SearchLoadOrderDetailList maps the rows of v_load_order_detail_list onto it.</summary>
    public class VLoadOrderDetailListQueryDTO
    {
        public decimal ACTUAL_PICK_QTY { get; set; }
        public decimal ACTUAL_QTY { get; set; }
        public string ALLOCATION_STRATEGY_ID { get; set; }
        public string ASRS_OUTBOUND { get; set; }
        public string BIN_CODE { get; set; }
        public string CARRIER_CODE { get; set; }
        public string CASE_ID { get; set; }
        public string CONTAINER_HEADER_ID { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string DEST_ADDRESS { get; set; }
        public string DEST_CITY { get; set; }
        public string DEST_CODE { get; set; }
        public string DEST_DISTRICT { get; set; }
        public string DEST_NAME { get; set; }
        public string DEST_PROVINCE { get; set; }
        public string DEST_ZIP_CODE { get; set; }
        public string DETAIL_STATUS { get; set; }
        public string EA_UOM_ID { get; set; }
        public string EDI_SN { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        /// <summary>
        /// IS_FORCE_OUT, IS_MIX_CONTAINER and MIX_CONTAINER_FLAG are strings, not bool, so a check
        /// must match the exact stored text, case included, and a null flag is unequal to every
        /// literal.
        /// </summary>
        public string IS_FORCE_OUT { get; set; }
        public string IS_MIX_CONTAINER { get; set; }
        public string ITEMDESC { get; set; }
        public string ITEM_ID { get; set; }
        public string KEY1 { get; set; }
        public string LANE { get; set; }
        public decimal LINE_ID { get; set; }
        /// <summary>
        /// LOAD_B_DATE and LOAD_E_DATE are nullable, so a load with no begin or end time holds null
        /// rather than DateTime.MinValue.
        /// </summary>
        public DateTime? LOAD_B_DATE { get; set; }
        public DateTime? LOAD_E_DATE { get; set; }
        public string LOAD_ID { get; set; }
        /// <summary>
        /// LOAD_QTY and PLAN_LOAD_QTY are nullable, and lifted arithmetic yields null when either
        /// side is null. For example, PLAN_LOAD_QTY - LOAD_QTY with 10 and null gives null, not 10,
        /// while 10 and 4 give 6.
        /// </summary>
        public decimal? LOAD_QTY { get; set; }
        public decimal? LOAD_SEQUENCE { get; set; }
        public string LOAD_STATUS { get; set; }
        public string LOAD_USER { get; set; }
        public string LOD_UDF1 { get; set; }
        public string LOD_UDF2 { get; set; }
        public string LOD_UDF3 { get; set; }
        public string LOD_UDF4 { get; set; }
        public string LOD_UDF5 { get; set; }
        public string LOT { get; set; }
        public string LOTNUM { get; set; }
        public string LPN_DETAIL_ID { get; set; }
        public string LPN_ID { get; set; }
        public string MIX_CONTAINER_FLAG { get; set; }
        public DateTime? ORDER_DATE { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        public string ORDER_TYPE { get; set; }
        public string OWNER_ID { get; set; }
        public string PACKAGE_NEXT_OPERATION { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string PALLET_ID { get; set; }
        public string PICK_ID { get; set; }
        public decimal PICK_QTY { get; set; }
        public string PICK_TYPE { get; set; }
        public decimal? PLAN_LOAD_QTY { get; set; }
        public string PLT_ID { get; set; }
        public string RKEY { get; set; }
        public string ROUTE_ID { get; set; }
        public string SEAL { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
        public string SHIPPING_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        /// <summary>
        /// SHIPPING_ORDER_LINE_ID is a non-nullable decimal, while ORDER_LINE_ID above is nullable,
        /// so only ORDER_LINE_ID can report a missing line.
        /// </summary>
        public decimal SHIPPING_ORDER_LINE_ID { get; set; }
        public string SKU { get; set; }
        public string SKU_ID { get; set; }
        public decimal SKU_LOT { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SSCC { get; set; }
        public string STAMP { get; set; }
        public string START_LOC { get; set; }
        public string STATUS { get; set; }
        public string STORE_BILL_ID { get; set; }
        /// <summary>
        /// Weight and volume totals are decimal?, and LINQ Sum over decimal? skips nulls. Rows
        /// holding 2.5, null and 1.5 therefore total 4.0, while rows that are all null total 0.
        /// </summary>
        public decimal? TOTAL_GROSS_WGT { get; set; }
        public decimal? TOTAL_NET_WGT { get; set; }
        public decimal TOTAL_QTY { get; set; }
        public decimal? TOTAL_VOLUME { get; set; }
        public string TRAN_MODE { get; set; }
        public string UOM { get; set; }
        public string UOM_ID { get; set; }
        public decimal UOM_QTY { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WAVE_NBR { get; set; }
        public string WH_ID { get; set; }
    }
}
