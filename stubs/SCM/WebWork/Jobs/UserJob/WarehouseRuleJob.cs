// Stand-in for the suite's scheduled-job system (SCM.WebWork.Jobs), which can't be had: the base of its jobs that
// run one rule of a warehouse (the job's parameters RULE_ID and WH_GID, as GenerateJobDataProcessorBase gives
// them). At its trigger (JobScheduler) the job signs in as a user of the job's tenant who may work in that
// warehouse (the host's settings, Suite:Users), runs the rule in a scope on that warehouse's database through the
// WMS (Run, by the job class) and commits what it wrote; the trigger keeps the time it fired (PREV_FIRE_TIME).
// A failure goes to the log.
using System;
using System.Linq;
using System.Threading.Tasks;
using Quartz;
using Quantum.Framework;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using SCM.StandIns;
using SCM.WebWork.DTO.Edit;

namespace SCM.WebWork.Jobs.UserJob
{
    public abstract class WarehouseRuleJob : IJob
    {
        /// <summary>Runs the rule in the warehouse's work context.</summary>
        protected abstract void Run(IWmsWorkContext unity, string ruleId);

        /// <summary>Calls the public method of the WMS's service or processor ("Namespace.Name, Assembly"), resolved in the work context.</summary>
        protected static void Call(IWmsWorkContext unity, string typeName, string method, params object[] arguments)
        {
            var type = Type.GetType(typeName, throwOnError: true);
            var instance = ((DefaultWmsWorkContext)unity).Resolve(type);
            type.GetMethod(method, arguments.Select(a => a.GetType()).ToArray()).Invoke(instance, arguments);
        }

        public Task Execute(IJobExecutionContext context)
        {
            var data = context.MergedJobDataMap;
            string ruleId = data.GetString("RULE_ID"), whGid = data.GetString("WH_GID"), ttid = data.GetString("TT_ID");
            // The trigger's previous fire time (the time it was scheduled to fire, as Quartz keeps it), which a running
            // rule reads back as its last run (GetPrevExecuteTime): set when the run ends, whatever its outcome.
            var trigger = SuiteStore.All<QrtzTriggersEditDTO>().FirstOrDefault(t => t.TRIGGER_NAME == context.Trigger.Key.Name && t.TRIGGER_GROUP == context.Trigger.Key.Group);
            try
            {
                var user = SuiteSettings.Users.FirstOrDefault(u => string.Equals(u.TTID, ttid, StringComparison.OrdinalIgnoreCase) && u.IsActive == "Y"
                                                                   && u.Warehouses.Any(w => string.Equals(w, whGid, StringComparison.OrdinalIgnoreCase)));
                var ssid = user == null ? null : SuiteSignIn.SignIn(user.LoginName ?? user.UserID, whGid);
                if (ssid == null)
                    throw new InvalidOperationException($"No user of tenant {ttid} works in warehouse {whGid}.");
                UserContext.SetUserSessionID(ssid);
                UserContext.SetLogicalLoginUser(UserContext.GetLoginUser(ssid));
                using (var scope = QuantumContexts.Context.CreateScopeWithWorkContextForNewTask())
                {
                    var warehouse = (IWmsWorkContext)scope.WorkContext;
                    warehouse.SetWhGid(whGid);
                    // A scope made from the warehouse's context works on its database (the host's ScopeCreated hook).
                    using (var work = QuantumContexts.Context.CreateScopeWithWorkContextForNewTask())
                    {
                        var unity = (IWmsWorkContext)work.WorkContext;
                        Run(unity, ruleId);
                        unity.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                LogEx.LogError($"Job {context.JobDetail.Key} (rule {ruleId}, warehouse {whGid}) failed", (ex as System.Reflection.TargetInvocationException)?.InnerException ?? ex);
            }
            finally
            {
                if (trigger != null)
                    trigger.PREV_FIRE_TIME = (context.ScheduledFireTimeUtc ?? context.FireTimeUtc).UtcDateTime.Ticks;
            }
            return Task.CompletedTask;
        }
    }
}
