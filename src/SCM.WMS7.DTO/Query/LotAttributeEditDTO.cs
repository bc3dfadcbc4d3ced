/*
 * Holds a lot's editable attribute columns and has no behaviour: setting a property is all that
 * happens. Compared with LotAttributeDTO it adds FIRST_RECEIPT_DATE and lacks CheckModelIsNull, so
 * callers that need an emptiness test must check the fields themselves.
 */
using System;
namespace SCM.WMS7.DTO.Query
{
    /// <summary>A lot's attributes (as LotAttribute and LotAttributeDTO carry them); its member names are the lot tracking fields (WaveTemplateProcessService.CheckTrackingField), so it holds the lot_attribute attribute columns, not the row's keys.</summary>
    public class LotAttributeEditDTO
    {
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        /// <summary>
        /// LotAttributeDTO has no property of this name, so a by-name copy from it has nothing to
        /// fill this from.
        /// </summary>
        public DateTime? FIRST_RECEIPT_DATE { get; set; }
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
        /// <summary>
        /// The dates are nullable, so null means not entered rather than DateTime.MinValue.
        /// </summary>
        public DateTime? PRODUCE_DATE { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string VENDOR_ID { get; set; }
        public string FACTORY_CODE { get; set; }
        public string STORAGE_LOCATION { get; set; }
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
        /// <summary>
        /// As in LotAttributeDTO, attributes 26 and 27 are dates and 28 to 30 are decimals. All of
        /// them are nullable, so an unset value reads as null.
        /// </summary>
        public DateTime? LOT_ATTR26 { get; set; }
        public DateTime? LOT_ATTR27 { get; set; }
        public decimal? LOT_ATTR28 { get; set; }
        public decimal? LOT_ATTR29 { get; set; }
        public decimal? LOT_ATTR30 { get; set; }
    }
}
