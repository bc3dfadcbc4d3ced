/*
 * Carries only the PLATFORM_ID key, as text, for a platform lookup.
 */
namespace SCM.WMS7.DTO.Query
{
    public class PlatformQueryDTO
    {
        public string PLATFORM_ID { get; set; }
    }
}
