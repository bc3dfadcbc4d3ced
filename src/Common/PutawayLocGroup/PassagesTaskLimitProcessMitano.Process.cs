/*
 * Reorders a passage list in place so that passages already holding at least taskLimit waiting
 * device tasks move to the end. GetTaskLocs collects one location per waiting device task detail,
 * taking LOC for 入库 tasks and TO_LOC for the others. Process counts those locations per passage
 * and moves the passages at or over the limit behind the rest, keeping the relative order inside
 * both groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Businese;
using SCM.WMS7.DTO.Enum;
using Quantum;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.Log;

namespace SCM.WMS7.Service.Common.PutawayLocGroup
{
    public  class PassagesTaskLimitProcessMitano:PassagesTaskLimitProcessBase
    {
        public PassagesTaskLimitProcessMitano(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
        }

        public override void Process(List<int> passages,decimal taskLimit)
        {
            LogEx.LogInfo("原始巷道顺序:" + string.Join(",", passages));
            var locs = GetTaskLocs();
            // With no waiting tasks the list is returned unchanged.
            if (!locs.Any())
            {
                return;
            }
            LogEx.LogInfo("已发送的货位:" + string.Join(",", locs));
            // Counts matching location rows per passage and ignores rows whose PASSAGE is not
            // positive; a location named by several waiting tasks matches its row once and adds
            // only one. E.g. with taskLimit 2, locations A1 and A2 in passage 3 and B1 in passage
            // 4, only passage 3 is returned.
            var greaterThanTaskLimitPassages = this.Repo.GetQueryableByQuery<location>(x => locs.Contains(x.LOC) && x.PASSAGE > 0).Select(x => new { PASSAGE = x.PASSAGE, COUNT = 1 }).GroupBy(n => n.PASSAGE).Select(n => new { PASSAGE = n.Key, COUNT = n.Count() }).Where(x => x.COUNT >= taskLimit).ToList().Select(x => Convert.ToInt32(x.PASSAGE)).ToList();
            if (greaterThanTaskLimitPassages.Any())
            {
                // Takes the over-limit passages in their current order before removing them;
                // appending them again moves them to the end, e.g. [3,4,5] with 3 over the limit
                // becomes [4,5,3].
                var otherPassages = passages.Where(x => greaterThanTaskLimitPassages.Contains(x)).ToList();
                passages.RemoveAll(x => greaterThanTaskLimitPassages.Contains(x));
                passages.AddRange(otherPassages);
            }
            LogEx.LogInfo("巷道限制后巷道顺序:" + string.Join(",", passages));
        }

        private  List<string> GetTaskLocs()
        {
            List<string> locs = new List<string>();
            // Only details still waiting to execute count toward the limit; both LOC and TO_LOC
            // are loaded so the module of the parent task can pick one.
            var deviceTaskDetail = Repo.GetQueryableByQuery<device_interactive_task_detail>(x => x.EXECUTE_STATUS == EnumExtensions.Ordinal(DeviceExcuteStatus.等待执行))
                .Select(x => new { DEVICE_INTERACTIVE_TASK_ID = x.DEVICE_INTERACTIVE_TASK_ID, LOC = x.LOC, TO_LOC = x.TO_LOC }).ToList();

            var taskIds = deviceTaskDetail.Select(x => x.DEVICE_INTERACTIVE_TASK_ID).Distinct();
            var deviceTask = Repo.GetQueryableByQuery<device_interactive_task>(x => taskIds.Contains(x.DEVICE_INTERACTIVE_TASK_ID)); ;
            // Task modules are read into memory and grouped there, so each module's task IDs pick
            // out its details from the list loaded above.
            var groupByModule = deviceTask.Select(x => new { DEVICE_INTERACTIVE_TASK_ID = x.DEVICE_INTERACTIVE_TASK_ID, MODULE = x.MODULE }).ToList().GroupBy(x => x.MODULE);
            foreach (var module in groupByModule)
            {
                var currentTaskIds = module.Select(x=>x.DEVICE_INTERACTIVE_TASK_ID);
                var detaiList = deviceTaskDetail.Where(x => currentTaskIds.Contains(x.DEVICE_INTERACTIVE_TASK_ID));
                // Tasks of the 入库 module contribute the detail's LOC; every other module
                // contributes TO_LOC.
                if (module.Key == Module.入库.ToString())
                {
                    locs.AddRange(detaiList.Select(x => x.LOC));
                }
                else
                {
                    locs.AddRange(detaiList.Select(x => x.TO_LOC));
                }
            }
            return locs;
        }
    }
}
