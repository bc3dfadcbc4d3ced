/*
 * A step record: SEQ_NO stays null until set, STATUS and STEP default to 0, and strings to null.
 */
namespace SCM.WMS7.DTO.Enum
{
    public class FlowJsonDTO
    {
        public string ID { get; set; }
        public decimal? SEQ_NO { get; set; }
        public int STATUS { get; set; }
        public int STEP { get; set; }
        public string STEP_NAME { get; set; }
    }
}
