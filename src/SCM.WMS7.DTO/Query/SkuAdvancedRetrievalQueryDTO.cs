/*
 * Describes one SKU for search results: names and descriptions, class and owner, factory and
 * origin, dimension fields with their units, weights, lot template and pack, and a few UDFs. Each
 * member is a bare auto-property, so no unit conversion and no rule between fields happens here.
 */
namespace SCM.WMS7.DTO.Query
{
    /// <summary>A SKU search answer filled from sku (Map{List{sku}, List{SkuAdvancedRetrievalQueryDTO}}): it carries that table's columns.</summary>
    public class SkuAdvancedRetrievalQueryDTO
    {
        public string CARTON_GROUP { get; set; }
        public string CHINESE_MEDICINE_APPROVAL_NO { get; set; }
        public string COUNTRY_OF_ORIGIN { get; set; }
        public string DEFAULT_UOM { get; set; }
        public string DESCR_C { get; set; }
        public string DESCR_E { get; set; }
        public string DOMAIN_NAME { get; set; }
        public string E_ID { get; set; }
        public string FACTORY_ID { get; set; }
        public string FACTORY_NAME { get; set; }
        public string FENCE_PSC { get; set; }
        public string FIRST_CHOICE_ALLOT_FROM_WH { get; set; }
        public string FIRST_CHOICE_VENDOR_ID { get; set; }
        /// <summary>
        /// GROSS_WEIGHT and GROSS_WGT are separate properties, one non-nullable and one nullable,
        /// and so are NET_WEIGHT and NET_WGT. A new instance gives GROSS_WEIGHT as 0 but GROSS_WGT
        /// as null.
        /// </summary>
        public decimal GROSS_WEIGHT { get; set; }
        public decimal? GROSS_WGT { get; set; }
        public string GROSS_WGT_UOM { get; set; }
        /// <summary>
        /// HEIGHT, LENGTH, WIDTH and VOLUME are nullable and each has its own unit string, so
        /// combining them needs both the values and the units.
        /// </summary>
        public decimal? HEIGHT { get; set; }
        public string HEIGHT_UOM { get; set; }
        public string HS_CODE { get; set; }
        public string INVENTORY_INDIVIDUAL_NAME { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_BUYOUT { get; set; }
        public string IS_MAINTENANCE { get; set; }
        public string ITEM_ID { get; set; }
        public decimal? LENGTH { get; set; }
        public string LENGTH_UOM { get; set; }
        public string LIEF_CYCLE { get; set; }
        public string LOT_ATTR01 { get; set; }
        public string LOT_TEMPLATE_ID { get; set; }
        public string LPN_CALCULATE { get; set; }
        public decimal NET_WEIGHT { get; set; }
        public decimal? NET_WGT { get; set; }
        public string NET_WGT_UOM { get; set; }
        public string OWNER_ID { get; set; }
        public string OWNER_NAME { get; set; }
        public string PACK_ID { get; set; }
        public string SKU_CLASS_ID { get; set; }
        public string SKU_CLASS_ID2 { get; set; }
        public string SKU_COLOR { get; set; }
        public string SKU_DESCR_C { get; set; }
        public string SKU_FEATURES { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_NAME2 { get; set; }
        public string SKU_PROPERTY { get; set; }
        /// <summary>
        /// SKU_SIZE, SKU_UDF3 and SKU_UDF9 are non-nullable decimals that read 0 when unset, while
        /// SKU_UDF1 is a string.
        /// </summary>
        public decimal SKU_SIZE { get; set; }
        public string SKU_SPEC { get; set; }
        public string SKU_STYLE { get; set; }
        public string SKU_UDF1 { get; set; }
        public decimal SKU_UDF3 { get; set; }
        public decimal SKU_UDF9 { get; set; }
        public decimal? STACK_NUM { get; set; }
        public string STANDARD_UOM { get; set; }
        /// <summary>
        /// STD_GROSS_WGT, STD_NET_WGT and TARE_WGT read 0 when unset, unlike the nullable GROSS_WGT
        /// and NET_WGT.
        /// </summary>
        public decimal STD_GROSS_WGT { get; set; }
        public decimal STD_NET_WGT { get; set; }
        public decimal? STORAGE_RATE { get; set; }
        public string SURPLUS_FACTOR { get; set; }
        public decimal TARE_WGT { get; set; }
        public decimal TARE_WGT_UOM { get; set; }
        public string UOM { get; set; }
        public decimal? VOLUME { get; set; }
        public string VOLUME_UOM { get; set; }
        public string WH_ID { get; set; }
        public decimal? WIDTH { get; set; }
        public string WIDTH_UOM { get; set; }
        /// <summary>
        /// SHELF_LIFE is a string, so any numeric use requires the caller to parse it.
        /// </summary>
        public string SHELF_LIFE { get; set; }
        public string SKU_CLASS_NAME2 { get; set; }
    }
}
