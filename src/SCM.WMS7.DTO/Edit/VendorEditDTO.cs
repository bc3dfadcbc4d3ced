/*
 * Holds one vendor record as flat editable fields: identity, contact, address, banking and
 * user-defined values, plus several flags stored as strings. The class has no behaviour, so it
 * checks none of these fields.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class VendorEditDTO
    {
        public string ADDRESS_BAR { get; set; }
        public string DOMAIN_NAME { get; set; }
        /// <summary>
        /// This is nullable, so a rate that was never set stays null and does not read as zero.
        /// </summary>
        public decimal? EXAMINE_RATE { get; set; }
        /// <summary>
        /// The IS_ flags are strings rather than bool. The class accepts any text, and the allowed
        /// values are decided by the code that reads them.
        /// </summary>
        public string IS_ACTIVE { get; set; }
        public string IS_APPOINTMENT { get; set; }
        public string IS_SHIPPING_VOUCHER { get; set; }
        public string IS_SKIP_QC { get; set; }
        public string VENDOR_ADDRESS { get; set; }
        public string VENDOR_CITY { get; set; }
        public string VENDOR_CONTACT1 { get; set; }
        public string VENDOR_CONTACT2 { get; set; }
        public string VENDOR_COUNTRY { get; set; }
        public string VENDOR_COUNTY { get; set; }
        public string VENDOR_DESCRIPTION { get; set; }
        public string VENDOR_EMAIL1 { get; set; }
        public string VENDOR_EMAIL2 { get; set; }
        public string VENDOR_FAX1 { get; set; }
        public string VENDOR_FAX2 { get; set; }
        public string VENDOR_ID { get; set; }
        public string VENDOR_NAME { get; set; }
        public string VENDOR_PHONE1 { get; set; }
        public string VENDOR_PHONE2 { get; set; }
        public string VENDOR_REMARK { get; set; }
        public string VENDOR_SHORT_NAME { get; set; }
        public string VENDOR_STATE { get; set; }
        public string VENDOR_UDF1 { get; set; }
        public string VENDOR_UDF10 { get; set; }
        public string VENDOR_UDF2 { get; set; }
        public string VENDOR_UDF3 { get; set; }
        public string VENDOR_UDF4 { get; set; }
        /// <summary>
        /// Unlike the other UDF fields, this one is a non-nullable decimal. An unset value reads as
        /// 0, so zero and absent cannot be told apart.
        /// </summary>
        public decimal VENDOR_UDF5 { get; set; }
        public string VENDOR_UDF6 { get; set; }
        public string VENDOR_UDF7 { get; set; }
        public string VENDOR_UDF8 { get; set; }
        public string VENDOR_UDF9 { get; set; }
        public string VENDOR_VAT { get; set; }
        public string VENDOR_ZIP { get; set; }
        public string ACCOUNT_NUMBER { get; set; }
        public string BANK_OF_ACCOUNT { get; set; }
        public string SKIP_QC_REMARK { get; set; }
        public string WH_ID { get; set; }
    }
}
