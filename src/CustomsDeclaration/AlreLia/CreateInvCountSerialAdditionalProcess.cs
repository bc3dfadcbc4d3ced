/*
 * Picks up the outcome of a task assignment for a serial inventory count and passes the first
 * assigned task on. Init stores the user id, which is used only in the error text, and the count
 * detail type. Exceute checks that the first result holds at least one task id, then hands that
 * first id and the detail type to InvCountSerialProcess.AssignTask.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.TaskAssign;
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia
{
    public class CreateInvCountSerialAdditionalProcess : IDataProcessor<AssignTaskResult>
    {
        private InvCountSerialProcess process;

        private string userId;
        private string invCountDetailType;

        public CreateInvCountSerialAdditionalProcess(InvCountSerialProcess process)
        {
            this.process = process;
        }

        public void Init(string userId,string invCountDetailType)
        {
            this.userId = userId;
            this.invCountDetailType = invCountDetailType;
        }

        public void Exceute(List<AssignTaskResult> data)
        {
            CheckAssignSucceed(data);
            // Any further results or task ids are ignored.
            String taskId = data[0].TaskIds[0];
            process.AssignTask(taskId, invCountDetailType);
        }

        private void CheckAssignSucceed(List<AssignTaskResult> data)
        {
            if (data.Count==0 || data[0].TaskIds.Count==0)
            {
                throw new BusinessException(
                     string.Format(C.R("用户[{0}]获取任务失败,请检查指派规则"), userId));
            }
        }
    }
}
