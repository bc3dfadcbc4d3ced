/*
 * Carries a full customer record for editing: identity, names and descriptions, address parts, two
 * sets of contacts, phones, emails and faxes, twenty user-defined fields, assorted flags, and
 * outbound, pick and pallet settings, all scoped by WH_ID.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class CustomerEditDTO
    {
        public string ADDRESS_BAR { get; set; }
        public string CUSTOMER_ADDRESS { get; set; }
        public string CUSTOMER_CITY { get; set; }
        public string CUSTOMER_CONTACT1 { get; set; }
        public string CUSTOMER_CONTACT2 { get; set; }
        public string CUSTOMER_COUNTRY { get; set; }
        public string CUSTOMER_COUNTY { get; set; }
        public string CUSTOMER_DESCRIPTION { get; set; }
        public string CUSTOMER_EMAIL1 { get; set; }
        public string CUSTOMER_EMAIL2 { get; set; }
        public string CUSTOMER_FAX1 { get; set; }
        public string CUSTOMER_FAX2 { get; set; }
        public string CUSTOMER_GROUP { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string CUSTOMER_PHONE1 { get; set; }
        public string CUSTOMER_PHONE2 { get; set; }
        public string CUSTOMER_REMARK { get; set; }
        public string CUSTOMER_SHORT_NAME { get; set; }
        public string CUSTOMER_STATE { get; set; }
        /// <summary>
        /// The UDF properties are listed in string order (1, 10 to 19, 2, 20, 3 to 9) rather than
        /// numeric order, yet together they cover 1 through 20.
        /// </summary>
        public string CUSTOMER_UDF1 { get; set; }
        public string CUSTOMER_UDF10 { get; set; }
        public string CUSTOMER_UDF11 { get; set; }
        public string CUSTOMER_UDF12 { get; set; }
        public string CUSTOMER_UDF13 { get; set; }
        public string CUSTOMER_UDF14 { get; set; }
        public string CUSTOMER_UDF15 { get; set; }
        public string CUSTOMER_UDF16 { get; set; }
        public string CUSTOMER_UDF17 { get; set; }
        public string CUSTOMER_UDF18 { get; set; }
        public string CUSTOMER_UDF19 { get; set; }
        public string CUSTOMER_UDF2 { get; set; }
        public string CUSTOMER_UDF20 { get; set; }
        public string CUSTOMER_UDF3 { get; set; }
        public string CUSTOMER_UDF4 { get; set; }
        public string CUSTOMER_UDF5 { get; set; }
        public string CUSTOMER_UDF6 { get; set; }
        public string CUSTOMER_UDF7 { get; set; }
        public string CUSTOMER_UDF8 { get; set; }
        public string CUSTOMER_UDF9 { get; set; }
        public string CUSTOMER_VAT { get; set; }
        public string CUSTOMER_ZIP { get; set; }
        public string DOMAIN_NAME { get; set; }
        /// <summary>
        /// Flags such as IS_ACTIVE, IS_APPOINTMENT, IS_SHIPPING_VOUCHER and IS_SAMPLED are strings,
        /// not bools, so null, empty and any other value pass through unchanged.
        /// </summary>
        public string IS_ACTIVE { get; set; }
        public string IS_APPOINTMENT { get; set; }
        public string IS_SHIPPING_VOUCHER { get; set; }
        public string LPN_PRINT_METHOD { get; set; }
        public string CUSTOMER_LPN_TYPE { get; set; }
        public string CUSTOMER_STREET_NAME { get; set; }
        public string CUSTOMER_TYPE_PSC { get; set; }
        public string DESCR_C { get; set; }
        public string DESCR_E { get; set; }
        /// <summary>
        /// Nullable, so an unset sequence stays null rather than becoming 0.
        /// </summary>
        public decimal? DISTRIBUTE_SEQUENCE { get; set; }
        public string IS_SAMPLED { get; set; }
        public string ORDER_PRIOR { get; set; }
        public string OUTBOUND_CELUE { get; set; }
        /// <summary>
        /// Pallet limits are non-nullable decimals; leaving one out of the incoming data sets it to
        /// 0, which a reader cannot tell apart from an explicit zero limit.
        /// </summary>
        public decimal PALLET_VOLUME_LIMIT { get; set; }
        public decimal PALLET_WEIGHT_LIMIT { get; set; }
        public string PICK_UNIT { get; set; }
        /// <summary>
        /// Nullable int, so null means no value was given, which is distinct from 0.
        /// </summary>
        public int? SHIPPING_LOT_KINDS_QTY { get; set; }
        public string SHIPPING_LOT_LIMIT_FIELD { get; set; }
        public string WH_ID { get; set; }
    }
}
