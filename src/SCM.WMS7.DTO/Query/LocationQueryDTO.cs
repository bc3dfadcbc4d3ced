/*
 * Describes one warehouse location: its code and name, zone and area, physical position (row,
 * column, level, floor, side, coordinates), size and capacity limits, usage, category and status
 * codes, mix-lot and mix-SKU flags, and a wave and lot. It can also carry a full zone record in
 * ZONE_INFO. The class holds data only.
 */
namespace SCM.WMS7.DTO.Query
{
    public class LocationQueryDTO
    {
        public string IS_ACTIVE { get; set; }
        public string LOC { get; set; }
        public string LOCATION_UDF2 { get; set; }
        /// <summary>
        /// The usage, status and category properties each carry ConvertValue with IConvertSysCode,
        /// under the keys "LocUsage", "LocStatus" and "LocCategory". Changing a key changes which
        /// code set the attribute names.
        /// </summary>
        [Quantum.FrameWorkCore.WebUI.AttributeTool.ConvertValue(typeof(SCM.Contract.ConvertValue.WMS7.IConvertSysCode), "LocUsage")]
        public string LOC_USAGE_SC { get; set; }
        public decimal? MAX_LPN_QTY { get; set; }
        public string PK_LOGICAL_LOC { get; set; }
        [Quantum.FrameWorkCore.WebUI.AttributeTool.ConvertValue(typeof(SCM.Contract.ConvertValue.WMS7.IConvertSysCode), "LocStatus")]
        public string STATUS { get; set; }
        public string ZONE_ID { get; set; }
        /// <summary>
        /// ZONE_INFO is a separate object from ZONE_ID and stays null unless assigned. Setting
        /// ZONE_ID does not fill it.
        /// </summary>
        public ZoneQueryDTO ZONE_INFO { get; set; }
        /// <summary>
        /// LocationID and LocationName are distinct from LOC and LOC_NAME, and each pair is set
        /// independently.
        /// </summary>
        public string LocationID { get; set; }
        public decimal? LOAD_FACTOR { get; set; }
        public string LocationName { get; set; }
        public string AREA_ID { get; set; }
        public string AB_SIDE { get; set; }
        public string CAN_STORE { get; set; }
        /// <summary>
        /// The dimension and capacity values are nullable, so a missing measure stays null. VOLUME
        /// and Y_COORD are non-nullable decimals that read as 0.
        /// </summary>
        public decimal? CAPACITY_VOLUME { get; set; }
        public decimal? CAPACITY_WEIGHT { get; set; }
        public string CARRIER_TYPE { get; set; }
        public string COLUMN { get; set; }
        public string DOUBLE_EXTENSION_RECORD { get; set; }
        public decimal? HEIGHT { get; set; }
        public string IS_LOSE_ID { get; set; }
        public string IS_MIXLOT { get; set; }
        public string IS_MIXSKU { get; set; }
        public string IS_SYS_CREATED { get; set; }
        public decimal? LENGTH { get; set; }
        public string LEVEL { get; set; }
        public string LOCATION_UDF1 { get; set; }
        public string LOCATION_UDF10 { get; set; }
        public string LOCATION_UDF3 { get; set; }
        public string LOCATION_UDF7 { get; set; }
        public string LOCATION_UDF9 { get; set; }
        public string LOC_ABC_SC { get; set; }
        [Quantum.FrameWorkCore.WebUI.AttributeTool.ConvertValue(typeof(SCM.Contract.ConvertValue.WMS7.IConvertSysCode), "LocCategory")]
        public string LOC_CATEGORY_SC { get; set; }
        public string LOC_FLAG { get; set; }
        public string LOC_FLOOR { get; set; }
        public string LOC_GROUP { get; set; }
        public decimal? LOC_LEVEL { get; set; }
        public string LOC_NAME { get; set; }
        public string LOC_TEMPLATE_ID { get; set; }
        public string LOC_VAILDATION { get; set; }
        public string LOGIC_LOC { get; set; }
        public string LOT { get; set; }
        public string LOT_ATTR01 { get; set; }
        public string LOT_ATTR02 { get; set; }
        public string LPN_TYPE_SC { get; set; }
        public decimal? MAX_CASE_QTY { get; set; }
        public decimal? MAX_LOT_KINDS_QTY { get; set; }
        public decimal? MAX_QTY { get; set; }
        /// <summary>
        /// MAX_SKUCLASS_KINDS_QTY and MAX_SKUGROUP_KINDS_QTY are nullable ints, while the other
        /// MAX_ limits are nullable decimals.
        /// </summary>
        public int? MAX_SKUCLASS_KINDS_QTY { get; set; }
        public int? MAX_SKUGROUP_KINDS_QTY { get; set; }
        public decimal? MAX_SKU_KINDS_QTY { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PASSAGE { get; set; }
        public string PATH { get; set; }
        public string PICK_ZONE { get; set; }
        public string PT_LOGICAL_LOC { get; set; }
        public string ROW { get; set; }
        public string STATUS_REASON { get; set; }
        public string STOP_STATUS { get; set; }
        public string TZ_UDF1 { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public decimal VOLUME { get; set; }
        public string WAVE_ID { get; set; }
        public string WAVE_STATUS_SC { get; set; }
        public decimal? WIDTH { get; set; }
        public string WORK_BENCH_NO { get; set; }
        public decimal Y_COORD { get; set; }
    }
}
