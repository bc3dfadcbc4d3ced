// Stand-in for another system of the suite (SCM.WebWork.DTO.Edit), which can't be had: declared from its uses in src/.
namespace SCM.WebWork.DTO.Edit
{
    public class QrtzTriggersEditDTO
    {
        public string TRIGGER_NAME { get; set; }
        public string TRIGGER_GROUP { get; set; }
        public string JOB_NAME { get; set; }
        public string JOB_GROUP { get; set; }
        public long PREV_FIRE_TIME { get; set; }
        public string TRIGGER_TYPE { get; set; }
        public long? START_TIME { get; set; }
        public long? END_TIME { get; set; }
        public string REPEAT_COUNT { get; set; }
        public string REPEAT_INTERVAL { get; set; }
        public string CRON_EXPRESSION { get; set; }
    }
}
