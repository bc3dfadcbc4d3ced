// Stand-in for another system of the suite (SCM.Configration.DTO.Query), which can't be had: declared from its uses in src/.
namespace SCM.Configration.DTO.Query
{
    public class TimeFrameDetailQueryDTO
    {
        public string TIME_FRAME { get; set; }
        public string IS_ACTIVE { get; set; }
        public string TIME_FRAME_ID { get; set; }
    }
}
