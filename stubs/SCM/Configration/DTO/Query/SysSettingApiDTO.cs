// Stand-in for another system of the suite (SCM.Configration.DTO.Query), which can't be had: one system
// setting of a tenant as the configuration service lists it.
namespace SCM.Configration.DTO.Query
{
    public class SysSettingApiDTO
    {
        public string TTID { get; set; }
        public string SETTING_ID { get; set; }
        public string SETTING_VALUE { get; set; }
    }
}
