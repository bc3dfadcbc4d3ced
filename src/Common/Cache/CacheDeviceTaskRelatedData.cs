/*
 * Adds an in-memory preload to DeviceTaskRelatedData. Fill stores the supplied tasks and details
 * keyed by DEVICE_INTERACTIVE_TASK_ID, and Register then passes the cached entries for one task ID
 * to the base through SetData. Fill must run before Register for the cache to be used.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Cache
{
    public class CacheDeviceTaskRelatedData : DeviceTaskRelatedData
    {
        private Dictionary<string, device_interactive_task> allTasks;
        private Dictionary<string, List<device_interactive_task_detail>> allDetails;

        /// <summary>
        /// While Fill hasn't supplied tasks, this returns a new empty dictionary, so entries added
        /// to that result are not kept.
        /// </summary>
        public Dictionary<string, device_interactive_task> AllTasks
        {
            get
            {
                return allTasks??new Dictionary<string, device_interactive_task>();
            }
        }

        public Dictionary<string, List<device_interactive_task_detail>> AllDetails
        {
            get
            {
                return allDetails ?? new Dictionary<string, List<device_interactive_task_detail>>();
            }
        }

        public CacheDeviceTaskRelatedData(Quantum.Framework.IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork) : base(unity, repo, unitOfWork)
        {
        }

        public override void Register(string deviceTaskId)
        {
            base.Register(deviceTaskId);
            // Runs after base.Register. An ID that isn't in the cache passes null for that part.
            SetData((AllTasks.ContainsKey(deviceTaskId) ? AllTasks[deviceTaskId] : null),
                (AllDetails.ContainsKey(deviceTaskId) ? AllDetails[deviceTaskId] : null));
        }

        public override void Fill(List<string> taskIds, List<device_interactive_task> tasks = null, List<device_interactive_task_detail> details = null, List<device_interactive_task_resp> responses = null)
        {
            base.Fill(taskIds, tasks, details, responses);
            // A null list leaves the earlier cache in place. ToDictionary throws if two tasks
            // share an ID.
            if (tasks != null)
            {
                this.allTasks = tasks.ToDictionary(n => n.DEVICE_INTERACTIVE_TASK_ID, n => n);
            }
            if (details != null)
            {
                // Groups details by task ID; for example, three details for T1 and one for T2 give
                // {T1: 3 items, T2: 1 item}.
                this.allDetails = details.GroupBy(n => n.DEVICE_INTERACTIVE_TASK_ID)
                    .ToDictionary(n => n.Key, n => n.ToList());
            }
        }
    }
}
