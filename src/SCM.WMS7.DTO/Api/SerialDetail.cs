/*
 * Describes one serial number record with its order line, owner and SKU, the inventory key, lot
 * attributes, UDF settings and a pack quantity.
 */
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class SerialDetail
    {
        public InvKeyDTO INV { get; set; }
        public decimal? LINE_ID { get; set; }
        public LotAttributeDTO LOT { get; set; }
        public string ORDER_ID { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string REFERENCE_GUID { get; set; }
        /// <summary>
        /// SERIAL_FROM, SERIAL_NO and REFERENCE_GUID are plain strings; nothing in this class
        /// checks their format or their uniqueness.
        /// </summary>
        public string SERIAL_FROM { get; set; }
        public string SERIAL_NO { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public UDFSettingDTO UDF { get; set; }
    }
}
