/*
 * Maps shipping_stockup_detail, keyed by SHIPPING_ORDER_ID with LINE_ID, so an order owns many
 * lines and the pair identifies one of them. The class has no navigation properties, so any link
 * to another table through a column such as PREALLOCATE_ID or WAVE_ID has to be joined by value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table shipping_stockup_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SHIPPING_ORDER_ID), nameof(LINE_ID))]
    [Table("shipping_stockup_detail")]
    public partial class shipping_stockup_detail
    {
        public string ALREADY_PICK_CUSTOMER_ID { get; set; }
        /// <summary>
        /// A_STATUS_SC, STATUS and STOCKUP_STATUS_SC are three separate non-nullable int columns.
        /// Each reads as 0 on a new object, and none is derived from another here.
        /// </summary>
        public int A_STATUS_SC { get; set; }
        public string BOM_ID { get; set; }
        public string CARTON_ID { get; set; }
        public string CASE_ID { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        /// <summary>
        /// CREATED_DATE, CREATE_TIME and EDITDATE are separate nullable columns alongside
        /// UPDATED_DATE; setting one does not set the others.
        /// </summary>
        public DateTime? CREATE_TIME { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMS_STATUS { get; set; }
        public string DESIGNATE_BY { get; set; }
        public DateTime? DESIGNATE_DATE { get; set; }
        public string DEVICE_INTERACTIVE_TASK_ID { get; set; }
        public string EA_UOM_ID { get; set; }
        public DateTime? EDITDATE { get; set; }
        public string EQUIPMENT_CODE { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string FCL_LOGO { get; set; }
        public string FLAG { get; set; }
        public string INVENTORY_TYPE_SC { get; set; }
        /// <summary>
        /// Quantities differ in nullability: INV_QTY, PACK_QTY, PICKED_QTY, STOCKUP_QTY and
        /// TASK_QTY are nullable and can be read as null, while REPLACE_RATIO_QTY is non-nullable.
        /// </summary>
        public decimal? INV_QTY { get; set; }
        public string IS_CREATE_DEVICE_TASK { get; set; }
        /// <summary>
        /// The IS_ columns here are strings rather than booleans, so their meaning lies in the text
        /// values the service layer writes.
        /// </summary>
        public string IS_DELETED { get; set; }
        public string IS_DESIGNATE { get; set; }
        public string IS_GENERATED_TASK { get; set; }
        public string LEVEL { get; set; }
        public string LIC_NO { get; set; }
        public string LIC_PLATE { get; set; }
        /// <summary>
        /// LINE_ID is the key part, while LINE_NO is a separate non-nullable decimal outside the
        /// key, so two lines of one order may share a LINE_NO.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public decimal LINE_NO { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        /// <summary>
        /// Two sets of lot attribute columns sit side by side: LOT_ATTR01 to LOT_ATTR09 with a
        /// leading zero, and LOT_ATTR1 to LOT_ATTR9 without one. Each maps to its own column, so a
        /// value written to one is not seen in the other.
        /// </summary>
        public string LOT_ATTR01 { get; set; }
        public string LOT_ATTR02 { get; set; }
        public string LOT_ATTR03 { get; set; }
        public string LOT_ATTR04 { get; set; }
        public string LOT_ATTR05 { get; set; }
        public string LOT_ATTR06 { get; set; }
        public string LOT_ATTR07 { get; set; }
        public string LOT_ATTR08 { get; set; }
        public string LOT_ATTR09 { get; set; }
        public string LOT_ATTR1 { get; set; }
        public string LOT_ATTR10 { get; set; }
        public string LOT_ATTR11 { get; set; }
        public string LOT_ATTR12 { get; set; }
        public string LOT_ATTR13 { get; set; }
        public string LOT_ATTR14 { get; set; }
        public string LOT_ATTR15 { get; set; }
        public string LOT_ATTR16 { get; set; }
        public string LOT_ATTR17 { get; set; }
        public string LOT_ATTR18 { get; set; }
        public string LOT_ATTR19 { get; set; }
        public string LOT_ATTR2 { get; set; }
        public string LOT_ATTR20 { get; set; }
        public string LOT_ATTR21 { get; set; }
        public string LOT_ATTR22 { get; set; }
        public string LOT_ATTR23 { get; set; }
        public string LOT_ATTR24 { get; set; }
        public string LOT_ATTR25 { get; set; }
        /// <summary>
        /// LOT_ATTR26 and LOT_ATTR27 are nullable dates and LOT_ATTR28 to LOT_ATTR30 are nullable
        /// decimals, unlike the string attributes around them.
        /// </summary>
        public DateTime? LOT_ATTR26 { get; set; }
        public DateTime? LOT_ATTR27 { get; set; }
        public decimal? LOT_ATTR28 { get; set; }
        public decimal? LOT_ATTR29 { get; set; }
        public string LOT_ATTR3 { get; set; }
        public decimal? LOT_ATTR30 { get; set; }
        public string LOT_ATTR4 { get; set; }
        public string LOT_ATTR5 { get; set; }
        public string LOT_ATTR6 { get; set; }
        public string LOT_ATTR7 { get; set; }
        public string LOT_ATTR8 { get; set; }
        public string LOT_ATTR9 { get; set; }
        public string LPN_ID { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public string PACK_LEVEL { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string PALLET_LOC_ID { get; set; }
        public string PICKED_BY { get; set; }
        public DateTime? PICKED_DATE { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string PICK_AREA { get; set; }
        public string PREALLOCATE_ID { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string QUALITY_CODE { get; set; }
        public string RELEASE_STATUS { get; set; }
        /// <summary>
        /// REPLACE_RATIO_QTY is non-nullable, so a line created without setting it stores 0.
        /// </summary>
        public decimal REPLACE_RATIO_QTY { get; set; }
        public string RESPONSIBLE_PARTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string SPECIES_ID { get; set; }
        public string SSD_UDF1 { get; set; }
        public string SSD_UDF10 { get; set; }
        public string SSD_UDF2 { get; set; }
        public string SSD_UDF3 { get; set; }
        public string SSD_UDF4 { get; set; }
        public string SSD_UDF5 { get; set; }
        public string SSD_UDF6 { get; set; }
        public string SSD_UDF7 { get; set; }
        public string SSD_UDF8 { get; set; }
        public string SSD_UDF9 { get; set; }
        public int STATUS { get; set; }
        /// <summary>
        /// STOCKUP_LOC and STOCKUP_LPN are separate columns from LOC and LPN_ID, so a line can hold
        /// both sets of values at once.
        /// </summary>
        public string STOCKUP_LOC { get; set; }
        public string STOCKUP_LPN { get; set; }
        public string STOCKUP_MODE { get; set; }
        public decimal? STOCKUP_QTY { get; set; }
        public int STOCKUP_STATUS_SC { get; set; }
        public string STOCKUP_STOCK_STATUS { get; set; }
        public string TASK_GENERATION_RULE { get; set; }
        public decimal? TASK_QTY { get; set; }
        public string TO_LPN_ID { get; set; }
        public string UNIT_ID { get; set; }
        public string UOM_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string VENDOR_ID { get; set; }
        public string VENDOR_NAME { get; set; }
        public string WAVE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
