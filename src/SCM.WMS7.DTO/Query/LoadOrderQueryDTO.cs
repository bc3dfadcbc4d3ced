namespace SCM.WMS7.DTO.Query
{
    public class LoadOrderQueryDTO
    {
        public string CARRIER_ID { get; set; }
        public string DRIVER_NAME { get; set; }
        public string DRIVER_TEL { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string LOAD_ID { get; set; }
        public string LOAD_STATUS { get; set; }
        public string LOAD_UDF4 { get; set; }
        public string LOAD_UDF7 { get; set; }
        public string VIN_NUMBER { get; set; }
    }
}
