namespace SCM.WMS7.DTO.Enum
{
    public class FlowJsonDTO
    {
        public string ID { get; set; }
        public string SEQ_NO { get; set; }
        public ProcessStatus STATUS { get; set; }
        public int STEP { get; set; }
        public string STEP_NAME { get; set; }
    }
}
