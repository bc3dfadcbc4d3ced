/*
 * Holds one receipt-detail LPN row as flat auto-properties with no logic of its own. It carries
 * identity and audit fields, receipt and line keys, thirty lot attributes, pack and pallet
 * quantities, weighing data and user-defined text. The class is declared in SCM.WMS7.DTO.Query
 * rather than SCM.WMS7.DTO.Api, so callers reach it through that namespace.
 */
using System;

using SCM.WMS7.DTO.Api;
namespace SCM.WMS7.DTO.Query
{
    /// <summary>A row of v_receipt_detail_lpn: registered against v_receipt_detail_lpn (RegisterOraModel), the DTO of its rows.</summary>
    public class ReceiptDetailLpnQueryDTO3
    {
        public string CASE_ID { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string EA_UOM_ID { get; set; }
        public string ENABLE { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string FACTORY_CODE { get; set; }
        public string FILEID { get; set; }
        public string ID { get; set; }
        /// <summary>
        /// Like ENABLE, the fields IS_ATTACHMENT, IS_RECEIVED and IS_UPDATE_PALLET_QTY are text
        /// flags rather than bool, so each holds whatever value the source row has.
        /// </summary>
        public string IS_ATTACHMENT { get; set; }
        public string IS_RECEIVED { get; set; }
        public string IS_UPDATE_PALLET_QTY { get; set; }
        /// <summary>
        /// LINE_ID is a string here, while RECEIPT_LINE_ID is a non-nullable decimal that reads 0
        /// when unset, so comparing the two needs conversion.
        /// </summary>
        public string LINE_ID { get; set; }
        public string LOC { get; set; }
        /// <summary>
        /// LOT_ATTR01 to LOT_ATTR25 are strings, LOT_ATTR26 and LOT_ATTR27 are DateTime?, and
        /// LOT_ATTR28 to LOT_ATTR30 are decimal?. This is the same typed layout as
        /// ReceiptDetailHistoryDto, so those slots copy across directly. ReceivedDetailQueryDTO
        /// holds all thirty as strings, so copying to it needs conversion.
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
        /// <summary>
        /// MATCH_STATUS and PALLET_STATUS are non-nullable ints that read 0 when unset, so a 0
        /// can't be told apart from a missing value.
        /// </summary>
        public int MATCH_STATUS { get; set; }
        public string OFFLINE_RECEIVING_NUMBER { get; set; }
        public string OTHER_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        /// <summary>
        /// PACK_QTY and PALLETIZED_QTY are nullable, unlike QTY and RESIDUAL_QTY below, which read
        /// 0 when unset. Nothing here derives RESIDUAL_QTY from QTY and PALLETIZED_QTY.
        /// </summary>
        public decimal? PACK_QTY { get; set; }
        public decimal? PALLETIZED_QTY { get; set; }
        public int PALLET_STATUS { get; set; }
        public string POUND_ID { get; set; }
        public string POUND_REMARK { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public decimal QTY { get; set; }
        /// <summary>
        /// The user-defined fields are RDL_UDF01 to RDL_UDF06, RDL_UDF1, RDL_UDF3 to RDL_UDF10 and
        /// RDL_UNC1, all text. RDL_UDF01 and RDL_UDF1 are two separate properties.
        /// </summary>
        public string RDL_UDF01 { get; set; }
        public string RDL_UDF02 { get; set; }
        public string RDL_UDF03 { get; set; }
        public string RDL_UDF04 { get; set; }
        public string RDL_UDF05 { get; set; }
        public string RDL_UDF06 { get; set; }
        public string RDL_UDF1 { get; set; }
        public string RDL_UDF10 { get; set; }
        public string RDL_UDF3 { get; set; }
        public string RDL_UDF4 { get; set; }
        public string RDL_UDF5 { get; set; }
        public string RDL_UDF6 { get; set; }
        public string RDL_UDF7 { get; set; }
        public string RDL_UDF8 { get; set; }
        public string RDL_UDF9 { get; set; }
        public string RDL_UNC1 { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal RECEIPT_LINE_ID { get; set; }
        public string RECEIVED_BY { get; set; }
        public DateTime? RECEIVED_DATE { get; set; }
        public string RELATEMANUAL { get; set; }
        public decimal RESIDUAL_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string STORAGE_LOCATION { get; set; }
        public string TALLY_GROUP_ID { get; set; }
        public string TALLY_RULES_ID { get; set; }
        public string TO_LOC { get; set; }
        public string UOM_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string VENDOR_ID { get; set; }
        /// <summary>
        /// WEIGHT_DIFFERENCE is nullable and stored, not computed here.
        /// </summary>
        public decimal? WEIGHT_DIFFERENCE { get; set; }
        public string WH_ID { get; set; }
    }
}
