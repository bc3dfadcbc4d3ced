using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_receipt_detail_list: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_receipt_detail_list")]
    public partial class v_receipt_detail_list
    {
        public string CASE_ID { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string CREATOR_ID { get; set; }
        public string DAMAGE_REASON_SC { get; set; }
        public bool DELETE_FLAG { get; set; }
        public string EA_UOM_ID { get; set; }
        public decimal? EXPECTED_QTY { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public decimal? EXTERNAL_LINE_ID { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public string EXTERNAL_RECEIPT_ID2 { get; set; }
        public string FACTORY_CODE { get; set; }
        public decimal? GROSS_WGT { get; set; }
        public decimal? HEIGHT { get; set; }
        public decimal? LENGTH { get; set; }
        public decimal LINE_ID { get; set; }
        public string LINE_SOURCE { get; set; }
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
        public string LOT_ATTR16 { get; set; }
        public string LOT_ATTR17 { get; set; }
        public string LOT_ATTR18 { get; set; }
        public string LOT_ATTR19 { get; set; }
        public string LOT_ATTR20 { get; set; }
        public string LOT_ATTR21 { get; set; }
        public string LOT_ATTR22 { get; set; }
        public string LOT_ATTR23 { get; set; }
        public string LOT_ATTR24 { get; set; }
        public string LOT_ATTR25 { get; set; }
        public DateTime? LOT_ATTR26 { get; set; }
        public DateTime? LOT_ATTR27 { get; set; }
        public decimal? LOT_ATTR28 { get; set; }
        public decimal? LOT_ATTR29 { get; set; }
        public decimal? LOT_ATTR30 { get; set; }
        public string LPN_ID { get; set; }
        public decimal? NET_WGT { get; set; }
        public decimal ORIGINAL_LINE_ID { get; set; }
        public decimal ORIGINAL_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public decimal PALLETIZED_QTY { get; set; }
        public string PO_ID { get; set; }
        public decimal? PO_LINE_ID { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string RD_UDF1 { get; set; }
        public string RD_UDF10 { get; set; }
        public string RD_UDF17 { get; set; }
        public string RD_UDF18 { get; set; }
        public string RD_UDF2 { get; set; }
        public string RD_UDF3 { get; set; }
        public string RD_UDF4 { get; set; }
        public string RD_UDF5 { get; set; }
        public string RD_UDF6 { get; set; }
        public string RD_UDF7 { get; set; }
        public string RD_UDF8 { get; set; }
        public string RD_UDF9 { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public string RECEIPT_ID { get; set; }
        public int RECEIPT_STATUS_SC { get; set; }
        public string RECEIPT_TYPE_SC { get; set; }
        public decimal? RECEIVED_QTY { get; set; }
        public decimal REJECTED_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string STORAGE_LOCATION { get; set; }
        public decimal? TOTAL_AMOUNT { get; set; }
        public decimal? TOTAL_GROSS_WGT { get; set; }
        public decimal? TOTAL_NET_WGT { get; set; }
        public decimal? TOTAL_VOLUME { get; set; }
        public decimal? UNIT_PRICE { get; set; }
        public string UOM_ID { get; set; }
        public string VENDOR_ID { get; set; }
        public string VENDOR_NAME { get; set; }
        public decimal? VOLUME { get; set; }
        public decimal? WIDTH { get; set; }
    }
}
