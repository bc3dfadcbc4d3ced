// Stand-in for another system of the suite (SCM.Configration.DTO.Edit), which can't be had: declared from its uses in src/.
namespace SCM.Configration.DTO.Edit
{
    public class ServiceProviderEditDTO
    {
        public string IsActive { get; set; }
        public string DomainName { get; set; }
        public string CONTACT_EMAIL1 { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string COUNTY { get; set; }
        public string ContactName { get; set; }
        public string CONTACT_NAME2 { get; set; }
        public string COUNTRY { get; set; }
        public string SERVICEPROVIDER_DESCRIPTION { get; set; }
        public string CONTACT_EMAIL2 { get; set; }
        public string CONTACT_FAX1 { get; set; }
        public string CONTACT_FAX2 { get; set; }
        public string ServiceProviderID { get; set; }
        public string ARRIVE_CODE { get; set; }
        public string ServiceProviderName { get; set; }
        public string ContactTel { get; set; }
        public string CONTACT_TEL2 { get; set; }
        public string Remark { get; set; }
        public string SERVICEPROVIDER_SHORTNAME { get; set; }
        public string Province { get; set; }
        public string SpUdf1 { get; set; }
        public string SpUdf2 { get; set; }
        public string SpUdf3 { get; set; }
        public string SpUdf4 { get; set; }
        public string SpUdf5 { get; set; }
        public string SP_UDF6 { get; set; }
        public string SP_UDF7 { get; set; }
        public string SP_UDF8 { get; set; }
        public string SP_UDF9 { get; set; }
        public string SP_UDF10 { get; set; }
        public string VAT { get; set; }
        public string ZIP { get; set; }
    }
}
