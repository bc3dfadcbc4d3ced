namespace SCM.WMS7.DTO.Query
{
    public class CustomerQueryDTO
    {
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_UDF1 { get; set; }
        public string CUSTOMER_UDF10 { get; set; }
        public string CUSTOMER_UDF2 { get; set; }
        public string CUSTOMER_UDF3 { get; set; }
        public string CUSTOMER_UDF4 { get; set; }
        public string CUSTOMER_UDF5 { get; set; }
        public string CUSTOMER_UDF6 { get; set; }
        public string CUSTOMER_UDF7 { get; set; }
        public string CUSTOMER_UDF8 { get; set; }
        public string CUSTOMER_UDF9 { get; set; }
        public decimal? DISTRIBUTE_SEQUENCE { get; set; }
        public string CustomerUdf1 { get; set; }
        public string CustomerUdf2 { get; set; }
        public string CustomerUdf3 { get; set; }
        public string CustomerUdf4 { get; set; }
        public string CustomerUdf5 { get; set; }
    }
}
