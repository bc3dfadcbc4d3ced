// Stand-in for another system of the suite (SCM.Configration.DTO.Query), which can't be had: declared from its uses in src/.
namespace SCM.Configration.DTO.Query
{
    public class WareHouseQueryDTO
    {
        public string LOCATION_ID { get; set; }
        public string LOCATION_GID { get; set; }
        public string CONTACT_NAME { get; set; }
        public string CONTACT_PHONE { get; set; }
        public string WAREHOUSE_ID { get; set; }
        public string WH_ID { get; set; }
        public string WAREHOUSE_UDF1 { get; set; }
        public string WAREHOUSE_UDF2 { get; set; }
        public string FACTORY_ID { get; set; }
        public string WH_GID { get; set; }
        public string WH_LOCATION_NAME { get; set; }
        public string OWNER_ID { get; set; }
        public string FACTORY_GID { get; set; }
        public string WAREHOUSE_GID { get; set; }
        public string WAREHOUSE_NAME { get; set; }
    }
}
