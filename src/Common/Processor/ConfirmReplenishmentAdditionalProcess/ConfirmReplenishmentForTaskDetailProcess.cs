/*
 * Marks each wave pick task detail handed to Init as replenishment complete and, when confirmed
 * inventory info has been set, copies its LPN and location onto those rows. Callers set the list
 * with Init and may set the inventory key with SetConfirmInvInfo, then call Exceute. The key is
 * kept across Init calls, so a value set once applies to every batch run after it.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.Processor.ConfirmReplenishmentAdditionalProcess
{
    /// <summary>
    /// 补货分配更新任务明细库存处理流程
    /// </summary>
    public class ConfirmReplenishmentForTaskDetailProcess : ICommandProcessor
    {
        private DTO.Other.InvKeyDTO confirmInvInfo;

        public void Exceute()
        {
            Confirm();
        }

        private List<wave_pick_task_detail> taskDetails;

        public void Init(List<wave_pick_task_detail> taskDetails)
        {
            this.taskDetails = taskDetails;
        }


        private void Confirm()
        {
            foreach (var detail in taskDetails)
            {
                detail.REPLENISHMENT_STATUS = ReplenishmentStatus.Conmplete.ToString();

                // With no key set, only the status changes; with a key set, LPN and location are
                // each copied only when non-empty, so a key with just a location leaves the task's
                // LPN as it was.
                if (confirmInvInfo != null)
                {
                    if (!string.IsNullOrEmpty(confirmInvInfo.LPN_ID))
                    {
                        detail.LPN_ID = confirmInvInfo.LPN_ID;
                    }
                    if (!string.IsNullOrEmpty(confirmInvInfo.LOC))
                    {
                        detail.PICK_LOC = confirmInvInfo.LOC;
                    }
                }
            }
        }

        public void SetConfirmInvInfo(DTO.Other.InvKeyDTO confirmInvInfo)
        {
            this.confirmInvInfo = confirmInvInfo;
        }
    }
}
