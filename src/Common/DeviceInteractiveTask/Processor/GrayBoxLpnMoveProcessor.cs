/*
 * Moves a task's LPN to its final location after a device task completes, and provides a check
 * that a gray-box device task carries only one LPN. The location manager and related-data service
 * come from the work context. DoExecute relies on the related data already holding the task
 * details and any device response.
 */
using Quantum.Framework;
using Quantum.Framework.Infrastructure.Extentions;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.BaseModelCollection;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Processor
{
    public class GrayBoxLpnMoveProcessor: TaskDataProcessorBase
    {
        private IWmsWorkContext unity;
        private ILocationManager locationManager;
        private ITaskRelatedData relatedData;

        public GrayBoxLpnMoveProcessor(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.locationManager = unity.Resolve<ILocationManager>();
            this.relatedData = unity.Resolve<ITaskRelatedData>();
        }
        protected DeviceTaskDetailDTO ExecDetail;
        protected bool isByQtyExec;
        public void SetExecuteParam(DeviceTaskDetailDTO ExecDetail)
        {
            this.ExecDetail = ExecDetail;
            isByQtyExec = ExecDetail != null && ExecDetail.EXECUTE_QTY > 0;
        }

        protected override void DoExecute(ITaskData[] taskDatas)
        {
            // Only the first task detail is used; if there is none, execution fails.
            var taskDetail = relatedData.GetDetails().FirstOrDefault();
            if (taskDetail == null)
            {
                throw new ArgumentNullException("Task Detail");
            }
            string lpn = taskDetail.LPN_ID;
            string toLoc = taskDetail.TO_LOC;  //任务表上的TO_LOC
            // Without a task TO_LOC nothing is moved, even when the device response names a
            // location.
            if(string.IsNullOrEmpty(toLoc))
            {
                return;
            }
            var resp = relatedData.GetResponseData<DeviceTaskResponseDTO>();
            // A non-empty response location wins: a task TO_LOC of A with a response Loc of B
            // moves the LPN to B.
            if(resp != null && !string.IsNullOrEmpty(resp.Loc))
            {
                toLoc = resp.Loc;
            }
            //设备任务的TO_LOC不会改变, 反馈里可以改, 服务进行修正
            locationManager.UpdateLpnPhysicsLoc(lpn, toLoc);
        }

        public override void Cancel(ITaskData[] taskDatas)
        {
        }

        protected void CheckLpnUnique(List<string> lpnIds)
        {
            if (!locationManager.IsGrayBoxMode)
            {
                return;
            }
            // Outside gray-box mode any number of LPNs passes. Inside it, a list like [L1, L2]
            // raises a business error that lists "L1,L2".
            if(lpnIds.Count > 1)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("灰盒模式下设备任务包含多个LPN[{0}]"), lpnIds.Plain(null,",")));
            }
        }
    }
}
