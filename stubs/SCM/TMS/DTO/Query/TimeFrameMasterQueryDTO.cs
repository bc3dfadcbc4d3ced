// Stand-in for another system of the suite (SCM.TMS.DTO.Query), which can't be had: declared from its uses in src/.
namespace SCM.TMS.DTO.Query
{
    public class TimeFrameMasterQueryDTO
    {
        public string TIME_FRAME_ID { get; set; }
    }
}
