/*
 * Builds the scheduler records for one rule-driven job of the current warehouse and tenant: a job
 * key, a trigger and a job detail. Subclasses supply the module name and the job class id. Init
 * must run first, because the key and the detail read the rule id it stores and the trigger reads
 * the timer id. GenerateTrigger and GenerateDetail each call GenerateJobKey again, so their names
 * always match the key.
 */
using Quantum.Applications.DataEdit;
using Quantum.Framework;
using SCM.WebWork.DTO.Edit;
using SCM.WMS7.DTO.Other.Job;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Job;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Job.Generate
{
    public abstract class GenerateJobDataProcessorBase : IGenerateJobDataProcessor
    {
        private IWmsWorkContext unity;
        /// <summary>
        /// Both are set only by Init and stay null until then.
        /// </summary>
        private string ruleId;
        private string timerId;

        protected abstract string GetModule();
        protected abstract string GetJobClassId();

        public GenerateJobDataProcessorBase(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        public void Init(string ruleId, string timerId)
        {
            this.ruleId = ruleId;
            this.timerId = timerId;
        }

        public JobKeyInfoDTO GenerateJobKey()
        {
            // For module "PICK", warehouse "W1" and rule "R7" this gives "PICK-W1-R7". The trigger
            // is then "PICK-W1-R7-Trigger", in the group made of the tenant id plus ".PICK-W1-R7".
            var jobName = GetModule() + "-" + CommonMethod.GetWh(this.unity).WH_ID + "-" + ruleId;

            return new JobKeyInfoDTO()
            {
                SCHED_NAME = "WebWork",
                JOB_NAME = jobName,
                JOB_GROUP = this.unity.Tenant.Ttid,
                TRIGGER_NAME = jobName + "-Trigger",
                TRIGGER_GROUP = this.unity.Tenant.Ttid + "." + jobName
            };
        }

        /// <summary>
        /// The trigger of the rule's timer (timerId, see Init), bound to this job's key.
        /// </summary>
        public QrtzTriggersEditDTO GenerateTrigger()
        {
            var timerManager = this.unity.Resolve<SCM.WMS7.Service.Timer.ITimerManager>();
            // The timer manager needs the timer id before it can build the trigger.
            timerManager.Init(this.timerId);
            var trigger = timerManager.GenerateJobTrigger();
            var key = GenerateJobKey();
            // The timer's trigger takes this job's key, so it points at the same job that
            // GenerateDetail describes.
            trigger.TRIGGER_NAME = key.TRIGGER_NAME;
            trigger.TRIGGER_GROUP = key.TRIGGER_GROUP;
            trigger.JOB_NAME = key.JOB_NAME;
            trigger.JOB_GROUP = key.JOB_GROUP;
            return trigger;
        }

        public QrtzJobDetailsEditDTO GenerateDetail()
        {
            var key = GenerateJobKey();
            return new QrtzJobDetailsEditDTO()
            {
                JOB_NAME = key.JOB_NAME,
                CLASS_ID = this.GetJobClassId(),
                JOB_CLASS_NAME = "SCM.WebWork.Jobs.UserJob." + GetJobClassId() + ", SCM.WebWork.Jobs",
                JOB_NAME_ALIAS = key.JOB_NAME,
                JOB_GROUP = key.JOB_GROUP,
                TT_ID = this.unity.Tenant.Ttid,
                JobParameters = new Dictionary<string, string>() {
                    { "RULE_ID",this.ruleId },
                    {"WH_GID",CommonMethod.GetWhGid(this.unity) }
                }
            };
        }
    }
}
