/*
 * A carrier as edited: identity and names, address, two sets of contacts, phones, faxes and
 * emails, VAT number, remark and ten user-defined fields, plus interface settings and flags for
 * activity, cross-platform use and electronic waybills.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class CarrierEditDTO
    {
        public string ADDRESS_BAR { get; set; }
        public string CARRIER_ADDRESS { get; set; }
        public string CARRIER_CITY { get; set; }
        public string CARRIER_CONTACT1 { get; set; }
        public string CARRIER_CONTACT2 { get; set; }
        public string CARRIER_COUNTRY { get; set; }
        public string CARRIER_COUNTY { get; set; }
        public string CARRIER_DESCRIPTION { get; set; }
        public string CARRIER_EMAIL1 { get; set; }
        public string CARRIER_EMAIL2 { get; set; }
        public string CARRIER_FAX1 { get; set; }
        public string CARRIER_FAX2 { get; set; }
        public string CARRIER_ID { get; set; }
        /// <summary>
        /// CARRIER_INTERFACE_ID refers to a carrier interface record, while INTERFACE_SETTING and
        /// INTERFACE_URL hold values on the carrier itself.
        /// </summary>
        public string CARRIER_INTERFACE_ID { get; set; }
        public string CARRIER_NAME { get; set; }
        public string CARRIER_PHONE1 { get; set; }
        public string CARRIER_PHONE2 { get; set; }
        public string CARRIER_REMARK { get; set; }
        public string CARRIER_SHORT_NAME { get; set; }
        public string CARRIER_STATE { get; set; }
        public string CARRIER_UDF1 { get; set; }
        public string CARRIER_UDF10 { get; set; }
        public string CARRIER_UDF2 { get; set; }
        public string CARRIER_UDF3 { get; set; }
        public string CARRIER_UDF4 { get; set; }
        public string CARRIER_UDF5 { get; set; }
        public string CARRIER_UDF6 { get; set; }
        public string CARRIER_UDF7 { get; set; }
        public string CARRIER_UDF8 { get; set; }
        public string CARRIER_UDF9 { get; set; }
        public string CARRIER_VAT { get; set; }
        public string CARRIER_ZIP { get; set; }
        public string DOMAIN_NAME { get; set; }
        public string INTERFACE_SETTING { get; set; }
        public string INTERFACE_URL { get; set; }
        /// <summary>
        /// Flags are strings like the rest of this type, so no set of allowed values is enforced
        /// here.
        /// </summary>
        public string IS_ACTIVE { get; set; }
        public string IS_CROSS_PLATFORM { get; set; }
        public string IS_ELECTRO_WAYBILL { get; set; }
    }
}
