/*
 * Describes one packed line: carton-level packing fields together with item fields such as SKU,
 * lot attributes, dates, and pack and unit ids. It is a plain property bag with no logic, so any
 * consistency between carton and item values is the job of whoever fills it. Nullable numeric and
 * date fields stay null when unset. CARTON_STATUS and THEORY_WEIGHT are non-nullable and read 0
 * instead.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    /// <summary>A packed line: ThreeCarrierInterfaceService and ThreeCarrierInterfaceAPIProxy map shipping_packing_detail_list rows onto this DTO for the carrier, so it carries the table's columns.</summary>
    public class ShippingPackingDetailListQueryDTO
    {
        public string CARTON_NO { get; set; }
        public string OWNER_ID { get; set; }
        /// <summary>
        /// PACKING_QTY and PACK_QTY are distinct properties, and the class does not compute either
        /// one from the other.
        /// </summary>
        public decimal? PACKING_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }

        // The columns of shipping_packing_detail that the DTO lacked (it is mapped onto the row or filled from it).
        public string ADVISE_CARTON { get; set; }
        public decimal? CARTON_QTY { get; set; }
        /// <summary>
        /// CARTON_STATUS is a plain int with no enum attached, so the numeric code is stored as
        /// given and defaults to 0.
        /// </summary>
        public int CARTON_STATUS { get; set; }
        public string CARTON_TYPE { get; set; }
        public decimal? CARTON_WEIGHT { get; set; }
        public string CONTAINER_ID { get; set; }
        public string CONTAINER_TYPE { get; set; }
        public string CREATED_BY { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public decimal? GROSS_WGT { get; set; }
        public string HANDLABEL_ID { get; set; }
        /// <summary>
        /// HEIGHT, LENGTH and WIDTH are nullable, so a volume computed from them must handle null:
        /// with C# lifted operators, LENGTH 2 times WIDTH 3 times a null HEIGHT yields null, not 0.
        /// </summary>
        public decimal? HEIGHT { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_WEIGHT { get; set; }
        public decimal? LENGTH { get; set; }
        public decimal? NET_WGT { get; set; }
        public string PACKER { get; set; }
        public DateTime? PACK_DATE { get; set; }
        public string REVIEW_BY { get; set; }
        public DateTime? REVIEW_DATE { get; set; }
        public string SEAL_NO { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SHIPPING_PACKING_ID { get; set; }
        public string SPD_REMARK { get; set; }
        public string SPD_UDF1 { get; set; }
        public string SPD_UDF10 { get; set; }
        public string SPD_UDF2 { get; set; }
        public string SPD_UDF3 { get; set; }
        public string SPD_UDF4 { get; set; }
        public string SPD_UDF5 { get; set; }
        public string SPD_UDF6 { get; set; }
        public string SPD_UDF7 { get; set; }
        public string SPD_UDF8 { get; set; }
        public string SPD_UDF9 { get; set; }
        /// <summary>
        /// THEORY_WEIGHT is the one non-nullable weight, so it reads 0 when unset while GROSS_WGT,
        /// NET_WGT and CARTON_WEIGHT read null.
        /// </summary>
        public decimal THEORY_WEIGHT { get; set; }
        public decimal? VOLUME { get; set; }
        public string WAYBILL_NO { get; set; }
        public string WEIGHT_BY { get; set; }
        public DateTime? WEIGHT_DATE { get; set; }
        public string WH_ID { get; set; }
        public decimal? WIDTH { get; set; }
        public string BARCODE { get; set; }
        public string CLIENT_VALUES { get; set; }
        public string COMPONENT_SKU_ID { get; set; }
        public string EA_UOM_ID { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string GUID { get; set; }
        public string ITEM_ID { get; set; }
        /// <summary>
        /// Only lot attributes 01, 03, 04 and 06 to 12 exist, with no property for 02 or 05;
        /// SPDL_UDF4 likewise has no property among the SPDL fields.
        /// </summary>
        public string LOT_ATTR01 { get; set; }
        public string LOT_ATTR03 { get; set; }
        public string LOT_ATTR04 { get; set; }
        public string LOT_ATTR06 { get; set; }
        public string LOT_ATTR07 { get; set; }
        public string LOT_ATTR08 { get; set; }
        public string LOT_ATTR09 { get; set; }
        public string LOT_ATTR10 { get; set; }
        public string LOT_ATTR11 { get; set; }
        public string LOT_ATTR12 { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string SPDL_UDF1 { get; set; }
        public string SPDL_UDF10 { get; set; }
        public string SPDL_UDF2 { get; set; }
        public string SPDL_UDF3 { get; set; }
        public string SPDL_UDF5 { get; set; }
        public string UOM_ID { get; set; }
    }
}
