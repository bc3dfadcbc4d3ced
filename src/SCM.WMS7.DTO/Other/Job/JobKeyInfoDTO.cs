/*
 * Identifies a scheduled job and its trigger by scheduler name, job name and group, trigger name
 * and group.
 */
namespace SCM.WMS7.DTO.Other.Job
{
    public class JobKeyInfoDTO
    {
        public string JOB_GROUP { get; set; }
        public string JOB_NAME { get; set; }
        public string SCHED_NAME { get; set; }
        public string TRIGGER_GROUP { get; set; }
        public string TRIGGER_NAME { get; set; }
    }
}
