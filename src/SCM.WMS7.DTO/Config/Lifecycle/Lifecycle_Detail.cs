namespace SCM.WMS7.DTO.Config.Lifecycle
{
    public class Lifecycle_Detail
    {
        public string UUID { get; set; }
        public string CHG_TYPE { get; set; }
        public string PROCESS_ID { get; set; }
        public string STATUS { get; set; }
    }
}
