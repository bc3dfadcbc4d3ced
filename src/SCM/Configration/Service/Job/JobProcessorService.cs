/*
 * Drives the lifecycle of one scheduled job through the job manage service, with the job's
 * details, trigger and key all produced by a generate processor. SetGenerateProcessor must be
 * called before any other method, since each one reads that processor. CreateJob saves details,
 * parameters and trigger, and the other methods find the job again by the key the processor
 * generates.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Other.Job;
using SCM.WMS7.Service.Job.Generate;
using SCM.WebWork.DTO.Edit;
using SCM.WebWork.Service.IService.Proxy;
using System;
using System.Collections.Generic;

namespace SCM.Configration.Service.Job
{
    public class JobProcessorService : IJobProcessorService
    {
        IWmsWorkContext unity;
        SCM.WebWork.Service.IService.IJobManageService jobManageService;
        private IGenerateJobDataProcessor generateProcessor;

        public JobProcessorService(IWmsWorkContext unity)
        {
            this.unity = unity;
            // The job manage service comes from the proxy's shared instance, taken once at
            // construction.
            this.jobManageService = JobManageServiceProxy.GetInstance();
        }

        /// <summary>
        /// Each read calls GenerateJobKey again, so DeleteJob, which reads it twice, asks the
        /// processor for two keys.
        /// </summary>
        private JobKeyInfoDTO JobKey
        {
            get
            {
                return generateProcessor.GenerateJobKey();
            }
        }

        public void SetGenerateProcessor(IGenerateJobDataProcessor generateProcessor)
        {
            this.generateProcessor = generateProcessor;
        }

        public void CreateJob()
        {
            QrtzJobDetailsEditDTO QrtzJobDetailsEditDTO = this.generateProcessor.GenerateDetail();
            QrtzTriggersEditDTO QrtzTriggersEditDTO = this.generateProcessor.GenerateTrigger();

            // Details are saved before their parameters and the trigger, which refer to the job.
            jobManageService.SaveQrtzJobDetails(QrtzJobDetailsEditDTO);

            jobManageService.SaveJobParameters(QrtzJobDetailsEditDTO);

            jobManageService.SaveQrtzTrigger(QrtzTriggersEditDTO);
        }

        public void DeleteJob()
        {
             jobManageService.DeleteQrtzJobDetails(new List<JobKeyDTO>() { new JobKeyDTO() { JOB_NAME = JobKey.JOB_NAME, JOB_GROUP = JobKey.JOB_GROUP } });
        }

        public void StartJob()
        {
            // "Y" resumes and "N" pauses the job, found by job name alone.
            jobManageService.ChangeScheduleJobStatus("Y", JobKey.JOB_NAME);
        }

        public void PauseJob()
        {
            jobManageService.ChangeScheduleJobStatus("N", JobKey.JOB_NAME);
        }

        public DateTime? GetPrevExecuteTime()
        {
            try
            {
                QrtzTriggersEditDTO trigger = jobManageService.GetQrtzTriggerByName(JobKey.TRIGGER_NAME, JobKey.TRIGGER_GROUP);

                // A missing trigger or a fire time of zero or less means the job has not fired,
                // and null is returned.
                if (trigger?.PREV_FIRE_TIME > 0)
                {
                    // The stored ticks are the trigger's UTC fire time, read in the server's local time.
                    DateTime? timeResult = new DateTime(trigger.PREV_FIRE_TIME, DateTimeKind.Utc).ToLocalTime();
                    return timeResult;
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
