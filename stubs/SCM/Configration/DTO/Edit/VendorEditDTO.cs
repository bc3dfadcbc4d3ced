// Stand-in for another system of the suite (SCM.Configration.DTO.Edit), which can't be had: declared from its uses in src/.
namespace SCM.Configration.DTO.Edit
{
    public class VendorEditDTO
    {
        public string IS_ACTIVE { get; set; }
        public string DomainName { get; set; }
        public string IS_SKIP_QC { get; set; }
        public string CONTACT_EMAIL1 { get; set; }
        public string Address { get; set; }
        public string CITY { get; set; }
        public string COUNTY { get; set; }
        public string ContactName { get; set; }
        public string CONTACT_NAME2 { get; set; }
        public string COUNTRY { get; set; }
        public string VENDOR_DESCRIPTION { get; set; }
        public string CONTACT_EMAIL2 { get; set; }
        public string CONTACT_FAX1 { get; set; }
        public string CONTACT_FAX2 { get; set; }
        public string VendorID { get; set; }
        public string VendorName { get; set; }
        public string ContactTel { get; set; }
        public string CONTACT_TEL2 { get; set; }
        public string Remark { get; set; }
        public string VendorShortName { get; set; }
        public string PROVINCE { get; set; }
        public string VENDOR_UDF1 { get; set; }
        public string VENDOR_UDF2 { get; set; }
        public string VENDOR_UDF3 { get; set; }
        public string VENDOR_UDF4 { get; set; }
        public decimal VENDOR_UDF5 { get; set; }
        public string VENDOR_UDF6 { get; set; }
        public string VENDOR_UDF7 { get; set; }
        public string VENDOR_UDF8 { get; set; }
        public string VENDOR_UDF9 { get; set; }
        public string VENDOR_UDF10 { get; set; }
        public string VAT { get; set; }
        public string ZIP { get; set; }
        public string IS_APPOINTMENT { get; set; }
        public decimal? EXAMINE_RATE { get; set; }
        public string IS_SHIPPING_VOUCHER { get; set; }
    }
}
