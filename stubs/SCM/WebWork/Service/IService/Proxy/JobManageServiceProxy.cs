// Stand-in for another system of the suite: the scheduled-job manager's proxy
// (SCM.WebWork.Service.IService.Proxy), which can't be had. It keeps the jobs, their parameters, triggers and
// run status it is given (SCM.StandIns.SuiteStore) and answers from them; it runs no job itself.
using System.Collections.Generic;
using System.Linq;
using SCM.StandIns;
using SCM.WebWork.DTO.Edit;

namespace SCM.WebWork.Service.IService.Proxy
{
    public class JobManageServiceProxy : IJobManageService
    {
        private static readonly JobManageServiceProxy Instance = new JobManageServiceProxy();

        public static JobManageServiceProxy GetInstance()
        {
            return Instance;
        }

        public void SaveQrtzJobDetails(QrtzJobDetailsEditDTO jobDetails)
        {
            if (jobDetails == null)
                return;
            SuiteStore.Upsert(jobDetails, j => j.JOB_NAME == jobDetails.JOB_NAME && j.JOB_GROUP == jobDetails.JOB_GROUP);
        }

        /// <summary>Keeps the job's parameters with the kept job of that name and group.</summary>
        public void SaveJobParameters(QrtzJobDetailsEditDTO jobDetails)
        {
            if (jobDetails == null)
                return;
            var kept = SuiteStore.All<QrtzJobDetailsEditDTO>().FirstOrDefault(j => j.JOB_NAME == jobDetails.JOB_NAME && j.JOB_GROUP == jobDetails.JOB_GROUP);
            if (kept == null)
            {
                SaveQrtzJobDetails(jobDetails);
                return;
            }
            kept.JobParameters = jobDetails.JobParameters == null ? null : new Dictionary<string, string>(jobDetails.JobParameters);
        }

        public void SaveQrtzTrigger(QrtzTriggersEditDTO trigger)
        {
            if (trigger == null)
                return;
            SuiteStore.Upsert(trigger, t => t.TRIGGER_NAME == trigger.TRIGGER_NAME && t.TRIGGER_GROUP == trigger.TRIGGER_GROUP);
        }

        /// <summary>Drops the jobs and their triggers.</summary>
        public void DeleteQrtzJobDetails(List<JobKeyDTO> jobKeys)
        {
            foreach (var key in jobKeys ?? new List<JobKeyDTO>())
            {
                SuiteStore.Remove<QrtzJobDetailsEditDTO>(j => j.JOB_NAME == key.JOB_NAME && j.JOB_GROUP == key.JOB_GROUP);
                SuiteStore.Remove<QrtzTriggersEditDTO>(t => t.JOB_NAME == key.JOB_NAME && t.JOB_GROUP == key.JOB_GROUP);
                SuiteStore.Remove<ScheduleJobStatus>(s => s.JobName == key.JOB_NAME);
            }
        }

        /// <summary>Keeps the job's run status: Y running, N paused.</summary>
        public void ChangeScheduleJobStatus(string status, string jobName)
        {
            SuiteStore.Upsert(new ScheduleJobStatus { JobName = jobName, Status = status }, s => s.JobName == jobName);
        }

        public QrtzTriggersEditDTO GetQrtzTriggerByName(string triggerName, string triggerGroup)
        {
            return SuiteStore.All<QrtzTriggersEditDTO>().FirstOrDefault(t => t.TRIGGER_NAME == triggerName && t.TRIGGER_GROUP == triggerGroup);
        }
    }
}
