/*
 * Holds one packed line of a carton: the SKU and barcode, lot attributes, unit of measure and
 * pack, the packed quantities, extra SPDL_UDF fields and audit stamps. Every member is a string or
 * a nullable value, so any unset field reads as null. Its SHIPPING_PACKING_ID and CARTON_NO are
 * the same fields that the owning ShippingPackingDetailEditDTO carries.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    /// <summary>A packed line: ShippingPackingService answers shipping_packing_detail_list rows as this DTO and ReviewService maps it back onto the row it saves, so it carries the table's columns.</summary>
    public class ShippingPackingDetailListEditDTO
    {
        public string BARCODE { get; set; }
        public string CARTON_NO { get; set; }
        public string CLIENT_VALUES { get; set; }
        public string CONTAINER_ID { get; set; }
        public string CONTAINER_TYPE { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string EA_UOM_ID { get; set; }
        public string GUID { get; set; }
        /// <summary>
        /// Only some LOT_ATTR numbers exist here (01, 03, 04, 06–12), so a lot attribute outside
        /// that set can't be carried on a packed line.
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
        public string OWNER_ID { get; set; }
        /// <summary>
        /// PACKING_QTY and PACK_QTY are separate members, and each stays null until it is set.
        /// </summary>
        public decimal? PACKING_QTY { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string SHIPPING_PACKING_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SPDL_UDF1 { get; set; }
        public string SPDL_UDF10 { get; set; }
        /// <summary>
        /// The SPDL_UDF members are a subset (1, 2, 3, 5, 10), and SPDL_UDF3 is declared near the
        /// end.
        /// </summary>
        public string SPDL_UDF2 { get; set; }
        public string SPDL_UDF5 { get; set; }
        public string UOM_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string COMPONENT_SKU_ID { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string ITEM_ID { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SPDL_UDF3 { get; set; }
    }
}
