/*
 * Pairs a platform interface id with its interface URL.
 */
namespace SCM.WMS7.DTO.Query
{
    public class InterfaceSettingQueryDTO
    {
        public string INTERFACE_URL { get; set; }
        public string PLATFORM_INTERFACE_ID { get; set; }
    }
}
