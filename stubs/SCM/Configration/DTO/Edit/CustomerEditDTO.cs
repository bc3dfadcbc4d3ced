// Stand-in for another system of the suite (SCM.Configration.DTO.Edit), which can't be had: declared from its uses in src/.
namespace SCM.Configration.DTO.Edit
{
    public class CustomerEditDTO
    {
        public string CustomerID { get; set; }
        public string DomainName { get; set; }
        public string ContactName { get; set; }
        public string ContactTel { get; set; }
        public string Address { get; set; }
        public string CUSTOMER_GROUP { get; set; }
        public string City { get; set; }
        public string COUNTY { get; set; }
        public string CONTACT_NAME2 { get; set; }
        public string COUNTRY { get; set; }
        public string CUSTOMER_DESCRIPTION { get; set; }
        public string CONTACT_EMAIL1 { get; set; }
        public string CONTACT_EMAIL2 { get; set; }
        public string CONTACT_FAX1 { get; set; }
        public string CONTACT_FAX2 { get; set; }
        public string CustomerName { get; set; }
        public string CONTACT_TEL2 { get; set; }
        public string CUSTOMER_REMARK { get; set; }
        public string CustomerShortName { get; set; }
        public string Province { get; set; }
        public string CustomerUdf1 { get; set; }
        public string CustomerUdf2 { get; set; }
        public string CustomerUdf3 { get; set; }
        public string CustomerUdf4 { get; set; }
        public string CustomerUdf5 { get; set; }
        public string CUSTOMER_UDF6 { get; set; }
        public string CUSTOMER_UDF7 { get; set; }
        public string CUSTOMER_UDF8 { get; set; }
        public string CUSTOMER_UDF9 { get; set; }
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
        public string CUSTOMER_UDF20 { get; set; }
        public string VAT { get; set; }
        public string ZIP { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_SHIPPING_VOUCHER { get; set; }
    }
}
