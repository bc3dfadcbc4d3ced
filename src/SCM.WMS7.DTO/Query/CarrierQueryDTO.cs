/*
 * Holds a carrier's identity and address, two sets of contact, phone, fax and email fields, and
 * interface and electronic-waybill settings, all as strings.
 */
namespace SCM.WMS7.DTO.Query
{
    public class CarrierQueryDTO
    {
        public string CARIER_ID { get; set; }
        public string CARRIER_ADDRESS { get; set; }
        public string CARRIER_CITY { get; set; }
        public string CARRIER_CODE { get; set; }
        public string CARRIER_CONTACT1 { get; set; }
        public string CARRIER_CONTACT2 { get; set; }
        public string CARRIER_COUNTRY { get; set; }
        public string CARRIER_COUNTY { get; set; }
        public string CARRIER_EMAIL1 { get; set; }
        public string CARRIER_EMAIL2 { get; set; }
        public string CARRIER_FAX1 { get; set; }
        public string CARRIER_FAX2 { get; set; }
        public string CARRIER_ID { get; set; }
        public string CARRIER_INTERFACE_ID { get; set; }
        public string CARRIER_NAME { get; set; }
        public string CARRIER_PHONE1 { get; set; }
        public string CARRIER_PHONE2 { get; set; }
        public string CARRIER_STATE { get; set; }
        public string CARRIER_STREET_NAME { get; set; }
        public string CARRIER_UDF1 { get; set; }
        public string CARRIER_ZIP { get; set; }
        public string DOMAIN_NAME { get; set; }
        /// <summary>
        /// START_NO and END_NO are strings, so a range check on them must parse them first;
        /// otherwise it compares text, in which "9" sorts after "10".
        /// </summary>
        public string END_NO { get; set; }
        /// <summary>
        /// INTERFACE_SETTING and INTERFACE_URL are stored as given, with no validation in this
        /// class.
        /// </summary>
        public string INTERFACE_SETTING { get; set; }
        public string INTERFACE_URL { get; set; }
        public string IS_ACTIVE { get; set; }
        /// <summary>
        /// IS_ELECTRO_WAYBILL, IS_GENERATE_ORDER and IS_ACTIVE are string flags, and
        /// WAYBILL_GENERATE_MODE and WAYBILL_GENERATE_TIME are strings too.
        /// </summary>
        public string IS_ELECTRO_WAYBILL { get; set; }
        public string IS_GENERATE_ORDER { get; set; }
        public string START_NO { get; set; }
        public string WAYBILL_CALL_NAME { get; set; }
        public string WAYBILL_GENERATE_MODE { get; set; }
        public string WAYBILL_GENERATE_TIME { get; set; }
        public string WH_ID { get; set; }
    }
}
