/*
 * Constraints on a billing rate: a RATE_ID, a transport mode and a warehouse, plus twenty
 * ATTRIBUTE_FIELD slots held as text.
 */
namespace SCM.WMS7.DTO.Query.QueryDto.Master
{
    public class BillingRateConstraint
    {
        public string RATE_ID { get; set; }
        /// <summary>
        /// The slots are declared in text order (1, 10 to 19, 2, 20, then 3 to 9), but code that
        /// names a slot by its number reaches it directly whatever the order.
        /// </summary>
        public string ATTRIBUTE_FIELD1 { get; set; }
        public string ATTRIBUTE_FIELD10 { get; set; }
        public string ATTRIBUTE_FIELD11 { get; set; }
        public string ATTRIBUTE_FIELD12 { get; set; }
        public string ATTRIBUTE_FIELD13 { get; set; }
        public string ATTRIBUTE_FIELD14 { get; set; }
        public string ATTRIBUTE_FIELD15 { get; set; }
        public string ATTRIBUTE_FIELD16 { get; set; }
        public string ATTRIBUTE_FIELD17 { get; set; }
        public string ATTRIBUTE_FIELD18 { get; set; }
        public string ATTRIBUTE_FIELD19 { get; set; }
        public string ATTRIBUTE_FIELD2 { get; set; }
        public string ATTRIBUTE_FIELD20 { get; set; }
        public string ATTRIBUTE_FIELD3 { get; set; }
        public string ATTRIBUTE_FIELD4 { get; set; }
        public string ATTRIBUTE_FIELD5 { get; set; }
        public string ATTRIBUTE_FIELD6 { get; set; }
        public string ATTRIBUTE_FIELD7 { get; set; }
        public string ATTRIBUTE_FIELD8 { get; set; }
        public string ATTRIBUTE_FIELD9 { get; set; }
        /// <summary>
        /// All twenty slots are strings, so any numeric or date value stored in them must be parsed
        /// by whoever reads it.
        /// </summary>
        public string TRANSPORT_MODE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
