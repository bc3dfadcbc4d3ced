// Part of the stand-ins for the other systems of the suite: a scheduled job's run status as the job manager
// was told it (JobManageServiceProxy.ChangeScheduleJobStatus): Y running, N paused.
namespace SCM.StandIns
{
    public class ScheduleJobStatus
    {
        public string JobName { get; set; }
        public string Status { get; set; }
    }
}
