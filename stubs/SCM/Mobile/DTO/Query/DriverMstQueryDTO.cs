// Stand-in for another system of the suite (SCM.Mobile.DTO.Query), which can't be had: declared from its uses in src/.
namespace SCM.Mobile.DTO.Query
{
    public class DriverMstQueryDTO
    {
        public string DRIVER_ID { get; set; }
        public string DRIVER_NAME { get; set; }
        public string ACCOUNT_ID { get; set; }
        public string PHONE { get; set; }
    }
}
