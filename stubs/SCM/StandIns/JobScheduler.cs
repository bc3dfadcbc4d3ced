// Part of the stand-in for the suite's scheduled-job system (SCM.WebWork), which can't be had: the scheduler
// that runs a started job at its trigger, with Quartz (in memory). The job manager's proxy
// (JobManageServiceProxy) hands it the jobs it keeps: a started one ("Y") is scheduled on its trigger (a cron
// expression, or a start time with a repeat interval and count), a paused one ("N") and a deleted one are taken
// off. The job's class is named by the job (JOB_CLASS_NAME, "SCM.WebWork.Jobs.UserJob.X, SCM.WebWork.Jobs"): the
// classes of that namespace in this assembly stand in for the job system's own.
using System;
using System.Linq;
using Quartz;
using Quartz.Impl;
using Quantum.FrameWorkCore.Log;
using SCM.WebWork.DTO.Edit;

namespace SCM.StandIns
{
    public static class JobScheduler
    {
        private static readonly Lazy<IScheduler> Scheduler = new Lazy<IScheduler>(() =>
        {
            var scheduler = new StdSchedulerFactory(new System.Collections.Specialized.NameValueCollection
            {
                ["quartz.scheduler.instanceName"] = "SCM.WebWork.StandIn"
            }).GetScheduler().GetAwaiter().GetResult();
            scheduler.Start().GetAwaiter().GetResult();
            return scheduler;
        });

        /// <summary>Schedules the job on its trigger, in place of an earlier schedule of that job.</summary>
        public static void Start(QrtzJobDetailsEditDTO job, QrtzTriggersEditDTO trigger)
        {
            var jobType = FindJobType(job?.JOB_CLASS_NAME);
            if (jobType == null || trigger == null)
            {
                LogEx.LogWarning($"Job {job?.JOB_NAME}: no job class {job?.JOB_CLASS_NAME} or no trigger; it is not scheduled.");
                return;
            }
            var key = new JobKey(job.JOB_NAME, job.JOB_GROUP);
            var data = new JobDataMap();
            foreach (var pair in job.JobParameters ?? new System.Collections.Generic.Dictionary<string, string>())
                data.Put(pair.Key, pair.Value);
            data.Put("TT_ID", job.TT_ID);
            var detail = JobBuilder.Create(jobType).WithIdentity(key).UsingJobData(data).Build();
            var builder = TriggerBuilder.Create().WithIdentity(trigger.TRIGGER_NAME, trigger.TRIGGER_GROUP).ForJob(key);
            // A trigger that started before now runs from now on: the times it would have fired before it was
            // scheduled are not made up for.
            var start = trigger.START_TIME > 0 ? new DateTimeOffset(trigger.START_TIME.Value, TimeSpan.Zero) : DateTimeOffset.UtcNow;
            builder = builder.StartAt(start > DateTimeOffset.UtcNow ? start : DateTimeOffset.UtcNow);
            if (trigger.END_TIME > 0)
                builder = builder.EndAt(new DateTimeOffset(trigger.END_TIME.Value, TimeSpan.Zero));
            if (!string.IsNullOrWhiteSpace(trigger.CRON_EXPRESSION))
                builder = builder.WithCronSchedule(trigger.CRON_EXPRESSION, c => c.WithMisfireHandlingInstructionDoNothing());
            else if (int.TryParse(trigger.REPEAT_INTERVAL, out var interval) && interval > 0)
                builder = builder.WithSimpleSchedule(s =>
                {
                    s.WithInterval(TimeSpan.FromMilliseconds(interval));
                    if (int.TryParse(trigger.REPEAT_COUNT, out var count) && count >= 0)
                        s.WithRepeatCount(count);
                    else
                        s.RepeatForever();
                });
            var scheduler = Scheduler.Value;
            scheduler.DeleteJob(key).GetAwaiter().GetResult();
            scheduler.ScheduleJob(detail, builder.Build()).GetAwaiter().GetResult();
        }

        /// <summary>Takes the job off the schedule (paused or deleted).</summary>
        public static void Stop(string jobName, string jobGroup)
        {
            if (Scheduler.IsValueCreated)
            {
                var keys = Scheduler.Value.GetJobKeys(Quartz.Impl.Matchers.GroupMatcher<JobKey>.AnyGroup()).GetAwaiter().GetResult()
                    .Where(k => k.Name == jobName && (jobGroup == null || k.Group == jobGroup)).ToList();
                foreach (var key in keys)
                    Scheduler.Value.DeleteJob(key).GetAwaiter().GetResult();
            }
        }

        /// <summary>The job class of "Namespace.Class, Assembly" among the stand-in's job classes.</summary>
        private static Type FindJobType(string jobClassName)
        {
            var name = jobClassName?.Split(',')[0].Trim();
            if (string.IsNullOrEmpty(name))
                return null;
            var type = typeof(JobScheduler).Assembly.GetType(name);
            return type != null && typeof(IJob).IsAssignableFrom(type) ? type : null;
        }
    }
}
