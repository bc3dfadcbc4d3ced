/*
 * Holds an AUCC_ID with an area, originating and destination provinces and a distribution
 * packaging type, all strings.
 */
namespace SCM.WMS7.DTO.Customization.DALBEDEX
{
    public class AreaUseCartonSettingEditDTO
    {
        public string AREA { get; set; }
        public string AUCC_ID { get; set; }
        public string DESTINATION_PROVINCE { get; set; }
        public string DISTRIBUTION_PACKAGING_TYPE { get; set; }
        public string ORIGINATING_PROVINCE { get; set; }
    }
}
