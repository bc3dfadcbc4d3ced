/*
 * Holds one SKU row with flat values plus nested data. LotTemplateDetailList, PackDetailList and
 * skuSerialRule are reference types that stay null until a caller fills them, so readers must
 * check them first. Stock limits mix nullable and non-nullable types: an unset MIN_INV_QTY,
 * PALLET_QTY or SALE_PRICE reads 0, while MAX_INV_QTY reads null.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    /// <summary>A SKU search answer filled from v_sku_list (BaseInfoService.GetAllSkuList: Map{v_sku_list, VSkuListQueryDTO}): it carries the view's columns.</summary>
    public class VSkuListQueryDTO
    {
        public string IS_SERIAL { get; set; }
        public string IS_SHELF_LIFE { get; set; }
        public string LOT_TEMPLATE_ID { get; set; }
        /// <summary>
        /// LotTemplateDetailList and PackDetailList default to null, not an empty list, so a
        /// foreach over either throws NullReferenceException when it is unset.
        /// </summary>
        public List<LotTemplateDetailQueryDTO> LotTemplateDetailList { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public List<PackDetailQueryDTO> PackDetailList { get; set; }
        public string RETURN_LOC { get; set; }
        public string RETURN_ZONE { get; set; }
        public string SERIAL_RULE_ID { get; set; }
        /// <summary>
        /// SHELF_LIFE_DAYS is a decimal, but SHELF_LIFE_IN_DAYS and SHELF_LIFE_OT_DAYS are strings,
        /// so comparing them needs a parse. decimal.Parse turns "30" into 30 and throws
        /// FormatException on non-numeric text.
        /// </summary>
        public decimal SHELF_LIFE_DAYS { get; set; }
        public string SHELF_LIFE_IN_DAYS { get; set; }
        public string SHELF_LIFE_OT_DAYS { get; set; }
        public string SHELF_LIFE_TYPE_SC { get; set; }
        public SkuSerialRule skuSerialRule { get; set; }
        public string ABC { get; set; }
        public string B_UDF5 { get; set; }
        public string CUSTOMER_ALIAS1 { get; set; }
        public string FACTORY_NAME { get; set; }
        public string FENCE_PSC { get; set; }
        public string FIRST_CHOICE_ALLOT_FROM_WH { get; set; }
        public string FREIGHT_CLASS_SC { get; set; }
        /// <summary>
        /// Dimensions are nullable, so a product such as LENGTH * WIDTH * HEIGHT is null if any is
        /// null: 2, 3 and 4 give 24, while 2, 3 and null give null.
        /// </summary>
        public decimal? GROSS_WGT { get; set; }
        public decimal? HEIGHT { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_ASSEMBLED { get; set; }
        public string IS_SALE_PROMPTION { get; set; }
        public string IS_WEIGHTED { get; set; }
        public decimal? LENGTH { get; set; }
        public string LIEF_CYCLE { get; set; }
        public string LOC_GROUP { get; set; }
        /// <summary>
        /// MAX_INV_QTY is int? and MIN_INV_QTY is decimal. MIN_INV_QTY &lt;= MAX_INV_QTY is false
        /// whenever MAX_INV_QTY is null, because lifted comparisons with null return false.
        /// </summary>
        public int? MAX_INV_QTY { get; set; }
        public decimal MIN_INV_QTY { get; set; }
        public string OWNER_NAME { get; set; }
        public decimal PALLET_QTY { get; set; }
        public decimal SALE_PRICE { get; set; }
        public string SKU_CATEGORY_NAME { get; set; }
        public string SKU_CLASS_ID { get; set; }
        public string SKU_CLASS_ID2 { get; set; }
        public string SKU_FEATURES { get; set; }
        public string SKU_GROUP1 { get; set; }
        public string SKU_GROUP2 { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_NAME2 { get; set; }
        public string SKU_SPEC { get; set; }
        public string SKU_STYLE { get; set; }
        public string SKU_UDF1 { get; set; }
        public string SKU_UDF2 { get; set; }
        public string SKU_UDF3 { get; set; }
        public string SKU_UDF5 { get; set; }
        public string TEMPERATURE_PSC { get; set; }
        public decimal? VOLUME { get; set; }
        public decimal? WIDTH { get; set; }
        public string ZONE_ID { get; set; }
    }
}
