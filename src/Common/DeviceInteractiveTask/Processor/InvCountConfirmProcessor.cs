/*
 * Confirms or cancels inventory-count detail rows for a device task. Confirmation first applies
 * the gray-box single-LPN rule and then moves the LPN as the base class does; cancellation deletes
 * the count details.
 */
using Quantum.Framework;
using SCM.WMS7.Model.BaseModelCollection;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.Service.Inv;
using System;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Processor
{
    public class InvCountConfirmProcessor : GrayBoxLpnMoveProcessor
    {
        private InvInfoService invInfoService;
        public InvCountConfirmProcessor(IWmsWorkContext unity, InvInfoService invInfoService)
            : base(unity)
        {
            this.invInfoService = invInfoService;
        }

        protected override void DoExecute(ITaskData[] taskDatas)
        {
            // Input that is not an inv_count_detail array is treated as empty, so nothing runs.
            var data = (taskDatas as inv_count_detail[] ?? new inv_count_detail[0]).ToList();
            if (data.Count <= 0)
            {
                return;
            }
            // Duplicate LPN ids collapse first, so two rows on the same LPN still pass the
            // gray-box check.
            CheckLpnUnique(data.Select(n => n.LPN_ID).Distinct().ToList());
            base.DoExecute(taskDatas);
        }

        public override void Cancel(ITaskData[] taskDatas)
        {
            var data = (taskDatas as inv_count_detail[] ?? new inv_count_detail[0]).ToList();
            if (data.Count <= 0)
            {
                return;
            }
            // Details are deleted once per count, using the first row's count id and detail type
            // for the whole group.
            foreach (var g in data.GroupBy(n => n.INVCOUNT_ID))
            {
                var tasks = g.ToList();
                invInfoService.DeleteInvCountDetail(tasks[0].INVCOUNT_ID, tasks[0].INVCOUNT_DETAIL_TYPE, tasks);
            }
         }

         public void AfterExecute(bool isRunAsync = false)
        {
        }
    }
}
