/*
 * One imported SKU and vendor row: owner, SKU and vendor with their names, produce and expiry
 * dates, a produce date range, validity period, interval days and remarks.
 */
using SCM.WMS7.DTO.Model;
using System;
namespace SCM.WMS7.DTO.Edit
{
    public class ImportSkuVendorDTO
    {
        public string ARRIVAL_CD { get; set; }
        public string CUSTOMER_ALIAS1 { get; set; }
        public DateTime? EXPIRING_DATE { get; set; }
        /// <summary>
        /// Held as text rather than a number, so the imported value is kept as given.
        /// </summary>
        public string INTERVAL_DAYS { get; set; }
        public string IS_GLOBAL_LOT { get; set; }
        public string OWNER_ID { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        /// <summary>
        /// PRODUCE_DATE_BEGIN and PRODUCE_DATE_END form a range beside the single PRODUCE_DATE;
        /// nothing here checks that the begin date comes first.
        /// </summary>
        public DateTime? PRODUCE_DATE_BEGIN { get; set; }
        public DateTime? PRODUCE_DATE_END { get; set; }
        public string REMARKS1 { get; set; }
        public string REMARKS2 { get; set; }
        public string REMARKS3 { get; set; }
        public string REMARKS4 { get; set; }
        public string SKU_ID { get; set; }
        public DateTime? VALIDITY_PERIOD_DATE { get; set; }
        public string VALIDITY_PERIOD_TYPE { get; set; }
        public string VENDOR_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_VENDOR_GUID { get; set; }
        public string VENDOR_NAME { get; set; }
    }
}
