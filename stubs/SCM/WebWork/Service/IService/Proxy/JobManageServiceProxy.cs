// Stand-in for another system of the suite: the scheduled-job manager's proxy
// (SCM.WebWork.Service.IService.Proxy), which can't be had. It keeps the jobs, their parameters, triggers and
// run status it is given (SCM.StandIns.SuiteStore) and answers from them; a job runs at its trigger from when the
// trigger is saved (SCM.StandIns.JobScheduler), a paused or deleted one no longer, a started one again.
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

        /// <summary>Keeps the trigger; the job of the trigger runs on it from now, unless it is paused.</summary>
        public void SaveQrtzTrigger(QrtzTriggersEditDTO trigger)
        {
            if (trigger == null)
                return;
            SuiteStore.Upsert(trigger, t => t.TRIGGER_NAME == trigger.TRIGGER_NAME && t.TRIGGER_GROUP == trigger.TRIGGER_GROUP);
            if (!SuiteStore.All<ScheduleJobStatus>().Any(s => s.JobName == trigger.JOB_NAME && s.Status == "N"))
                Schedule(trigger.JOB_NAME);
        }

        /// <summary>Drops the jobs and their triggers.</summary>
        public void DeleteQrtzJobDetails(List<JobKeyDTO> jobKeys)
        {
            foreach (var key in jobKeys ?? new List<JobKeyDTO>())
            {
                SuiteStore.Remove<QrtzJobDetailsEditDTO>(j => j.JOB_NAME == key.JOB_NAME && j.JOB_GROUP == key.JOB_GROUP);
                SuiteStore.Remove<QrtzTriggersEditDTO>(t => t.JOB_NAME == key.JOB_NAME && t.JOB_GROUP == key.JOB_GROUP);
                SuiteStore.Remove<ScheduleJobStatus>(s => s.JobName == key.JOB_NAME);
                JobScheduler.Stop(key.JOB_NAME, key.JOB_GROUP);
            }
        }

        /// <summary>Keeps the job's run status: Y running (the job runs at its trigger), N paused (it no longer runs).</summary>
        public void ChangeScheduleJobStatus(string status, string jobName)
        {
            SuiteStore.Upsert(new ScheduleJobStatus { JobName = jobName, Status = status }, s => s.JobName == jobName);
            if (status == "Y")
                Schedule(jobName);
            else
                JobScheduler.Stop(jobName, null);
        }

        /// <summary>Schedules the kept job of that name on its kept trigger.</summary>
        private static void Schedule(string jobName)
        {
            var job = SuiteStore.All<QrtzJobDetailsEditDTO>().FirstOrDefault(j => j.JOB_NAME == jobName);
            var trigger = SuiteStore.All<QrtzTriggersEditDTO>().FirstOrDefault(t => t.JOB_NAME == jobName && t.JOB_GROUP == job?.JOB_GROUP);
            if (job != null)
                JobScheduler.Start(job, trigger);
        }

        public QrtzTriggersEditDTO GetQrtzTriggerByName(string triggerName, string triggerGroup)
        {
            return SuiteStore.All<QrtzTriggersEditDTO>().FirstOrDefault(t => t.TRIGGER_NAME == triggerName && t.TRIGGER_GROUP == triggerGroup);
        }
    }
}
