/*
 * Pairs an error message with a log id, both strings.
 */
namespace SCM.WMS7.DTO.Other
{
    public class WaveEditErrorDTO
    {
        public string ERROR_MSG { get; set; }
        public string LOG_ID { get; set; }
    }
}
