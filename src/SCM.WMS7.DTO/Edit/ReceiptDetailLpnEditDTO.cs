using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ReceiptDetailLpnEditDTO
    {
        public string CASE_ID { get; set; }
        public string EA_UOM_ID { get; set; }
        public decimal? EXPECTED_QTY { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string IS_RECEIVED { get; set; }
        public string LINE_ID { get; set; }
        public string LOC { get; set; }
        public string LOT_ATTR01 { get; set; }
        public string LOT_ATTR02 { get; set; }
        public string LOT_ATTR03 { get; set; }
        public string LOT_ATTR04 { get; set; }
        public string LOT_ATTR05 { get; set; }
        public string LOT_ATTR06 { get; set; }
        public string LOT_ATTR07 { get; set; }
        public string LOT_ATTR08 { get; set; }
        public string LOT_ATTR09 { get; set; }
        public string LOT_ATTR10 { get; set; }
        public string LOT_ATTR11 { get; set; }
        public string LOT_ATTR12 { get; set; }
        public string LOT_ATTR13 { get; set; }
        public string LOT_ATTR14 { get; set; }
        public string LOT_ATTR15 { get; set; }
        public LpnEditDTO LPN_DTO { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public decimal? PALLETIZED_QTY { get; set; }
        public string POUND_ID { get; set; }
        public string POUND_REMARK { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string RDL_UDF1 { get; set; }
        public string RDL_UDF10 { get; set; }
        public string RDL_UDF3 { get; set; }
        public string RDL_UDF4 { get; set; }
        public string RDL_UDF5 { get; set; }
        public string RDL_UDF6 { get; set; }
        public string RDL_UDF9 { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal? RECEIPT_LINE_ID { get; set; }
        public string RECEIVED_BY { get; set; }
        public DateTime? RECEIVED_DATE { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string TALLY_GROUP_ID { get; set; }
        public string TALLY_RULES_ID { get; set; }
        public string UOM_ID { get; set; }
        public decimal? WEIGHT_DIFFERENCE { get; set; }
        public string WH_ID { get; set; }
        public string RDL_UNC1 { get; set; }
    }
}
