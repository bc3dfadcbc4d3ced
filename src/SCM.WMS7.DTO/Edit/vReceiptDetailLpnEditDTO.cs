/*
 * Holds one LPN of a receipt detail: its owner, SKU and SKU owner, PO_ID and PO_LINE_ID, a
 * nullable palletized quantity, and ten user-defined fields.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class vReceiptDetailLpnEditDTO
    {
        public string LPN_ID { get; set; }
        public string LPN_UDF1 { get; set; }
        public string LPN_UDF10 { get; set; }
        public string LPN_UDF2 { get; set; }
        public string LPN_UDF3 { get; set; }
        public string LPN_UDF4 { get; set; }
        public string LPN_UDF5 { get; set; }
        public string LPN_UDF6 { get; set; }
        public string LPN_UDF7 { get; set; }
        public string LPN_UDF8 { get; set; }
        public string LPN_UDF9 { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PALLETIZED_QTY { get; set; }
        public string PO_ID { get; set; }
        public decimal? PO_LINE_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
        /// <summary>
        /// This property has a non-ASCII identifier, which C# accepts. Any code that maps fields by
        /// name must use that exact spelling.
        /// </summary>
        public string 托盘备注 { get; set; }
    }
}
