/*
 * Carries label fields, all as strings: a factory code and a storage location, each with a FROM_
 * counterpart, an LPN id, UDF3 and UDF25, and lot attributes 08–11, 17–19, 24 and 28–30.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.TELTETEC
{
    public class ErpLabelDTO
    {
        public string FACTORY_CODE { get; set; }
        public string FROM_STORAGE_LOCATION { get; set; }
        public string LOT_ATTR08 { get; set; }
        public string LOT_ATTR09 { get; set; }
        public string LOT_ATTR10 { get; set; }
        public string LOT_ATTR11 { get; set; }
        public string LOT_ATTR17 { get; set; }
        public string LOT_ATTR18 { get; set; }
        /// <summary>
        /// LOT_ATTR28 to LOT_ATTR30 are strings here but decimal? in AssemblyDetailEditDTO, so
        /// moving values between the two needs a conversion.
        /// </summary>
        public string LOT_ATTR28 { get; set; }
        public string LOT_ATTR29 { get; set; }
        public string LOT_ATTR30 { get; set; }
        public string LPN_ID { get; set; }
        public string STORAGE_LOCATION { get; set; }
        public string UDF25 { get; set; }
        public string UDF3 { get; set; }
        public string FROM_FACTORY_CODE { get; set; }
        public string LOT_ATTR19 { get; set; }
        public string LOT_ATTR24 { get; set; }
    }
}
