using System;
namespace SCM.WMS7.DTO.Edit
{
    /// <summary>
    /// A line's lot attributes, mapped from a receiving row (ObvonexService, LANVITORService: Map&lt;ReceiptDetailHistoryEditDTO, LotAttribute&gt;;
    /// WSService: Map&lt;ImportReceiptDTO, LotAttribute&gt;) and extended onto the receiving record (ReceivingProcessor.GenerateRDH): it carries
    /// lot_attribute's attribute columns (those of LotAttributeDTO) with their types, and the LPN its callers set. Not the lot's keys, owner,
    /// SKU or location, which GenerateRDH would write over the line's; nor the numeric LOT_ATTR28-30: OutboundInfoService
    /// GetManualStockUpDataByGroupSku blanks each of these members on a stock row with "" or null.
    /// </summary>
    public class LotAttribute
    {
        public string EXTERNAL_LOT { get; set; }
        public string LOT_ATTR05 { get; set; }
        public string LPN_ID { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string FACTORY_CODE { get; set; }
        public string LOT_ATTR01 { get; set; }
        public string LOT_ATTR02 { get; set; }
        public string LOT_ATTR03 { get; set; }
        public string LOT_ATTR04 { get; set; }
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
        public DateTime? RECEIPT_DATE { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string STORAGE_LOCATION { get; set; }
        public string VENDOR_ID { get; set; }
    }
}
