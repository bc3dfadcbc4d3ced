/*
 * Checks that the current device task is an outbound pick or carry task ready to run, and throws a
 * BusinessException at the first check that fails. Exceute confirms a task exists and registers
 * its ID with the related-data service to load its details. It then queries the shipping pick
 * details those details point to. Validation then requires the Shipping module, a pick or carry
 * type, a waiting or executing status, and at least one pick detail, with every pick detail at
 * status 30. The loaded taskDetails and pickDetails stay in public fields after the run.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.ExecuteDeviceTask
{
    public partial class ShippingDeviceTaskPreProcess : ICommandProcessor
    {
        private IWmsWorkContext unity;
        private ITaskControlService taskControlService;
        /// <summary>
        /// Used only by GetPickDetails to read shipping_pick_detail rows.
        /// </summary>
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;
        private ITaskRelatedData relatedData;

        /// <summary>
        /// The services its fields hold, from the container (no constructor set them): the scope's task control
        /// service, whose current task is the one being checked.
        /// </summary>
        public ShippingDeviceTaskPreProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            taskControlService = unity.Resolve<ITaskControlService>();
            repo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            relatedData = unity.Resolve<ITaskRelatedData>();
        }
        /// <summary>
        /// Set by SetRelatedData; GetPickDetails reads its LPN and SKU IDs, so it must be filled
        /// first.
        /// </summary>
        public List<device_interactive_task_detail> taskDetails;
        public List<shipping_pick_detail> pickDetails;
        /// <summary>The task types an outbound device task of this check may have: pick or carry (the OutBound device task's operations).</summary>
        private readonly string[] types = { DeviceInteractiveTask.DeviceInteractiveTaskBase.Operator.Pick, DeviceInteractiveTask.DeviceInteractiveTaskBase.Operator.Carry };

        /// <summary>
        /// Checks the task exists, then loads the data before the other checks because they read pickDetails. Any failed check throws a
        /// BusinessException and stops the device task.
        /// </summary>
        public void Exceute()
        {
            CheckTaskExist();
            SetRelatedData();
            Validation();
        }

        private void SetRelatedData()
        {
            relatedData.Register(taskControlService.Task.DEVICE_INTERACTIVE_TASK_ID);
            taskDetails = relatedData.GetDetails();
            // Runs after taskDetails is set, since the query is built from it.
            pickDetails = GetPickDetails();
        }

        private void Validation()
        {
            CheckTaskExist();
            CheckTaskModule();
            CheckTaskType();
            CheckTaskStatus();
            CheckPickDetailIsExit();
            CheckPickDetailStatus();
        }

        /// <summary>
        /// The message fills the ID slot with an empty string because there is no task to take an
        /// ID from.
        /// </summary>
        private void CheckTaskExist()
        {
            // Runs before SetRelatedData, which dereferences Task.
            if (taskControlService.Task == null)
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(
                    Quantum.FrameWorkCore.WebUI.C.R("设备任务编号[{0}]的任务不存在"),
                    string.Empty));
        }

        private void CheckTaskModule()
        {
            // MODULE is text, so it is compared with the string that Module.Shipping.ToString()
            // returns.
            if (taskControlService.Task.MODULE != Module.Shipping.ToString())
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(
                    Quantum.FrameWorkCore.WebUI.C.R("设备任务编号[{0}]的任务业务模块不是出库"),
                    taskControlService.Task.DEVICE_INTERACTIVE_TASK_ID));

        }

        private void CheckTaskType()
        {
            if (!types.Contains(taskControlService.Task.TASK_TYPE))
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(
                    Quantum.FrameWorkCore.WebUI.C.R("设备任务编号[{0}]的任务任务类型不是拣货或搬运"),
                    taskControlService.Task.DEVICE_INTERACTIVE_TASK_ID));
        }

        private void CheckTaskStatus()
        {
            // EXECUTE_STATUS holds an Ordinal() value, so only OutWaitExcute or Excuting pass.
            if (
                !new[]
                    {
                            DeviceExcuteStatus.OutWaitExcute.Ordinal(),
                            DeviceExcuteStatus.Excuting.Ordinal()
                    }.Contains(taskControlService.Task.EXECUTE_STATUS))
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(
                    Quantum.FrameWorkCore.WebUI.C.R("设备任务编号[{0}]的任务状态不是已发送或执行中"),
                    taskControlService.Task.DEVICE_INTERACTIVE_TASK_ID));
        }

        private void CheckPickDetailIsExit()
        {
            // The list is empty when no row matches, including when ORDER_ID holds only commas.
            if (!pickDetails.Any())
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(
                    Quantum.FrameWorkCore.WebUI.C.R("设备任务编号[{0}]的任务拣货信息不存在"),
                    taskControlService.Task.DEVICE_INTERACTIVE_TASK_ID));

        }

        private void CheckPickDetailStatus()
        {
            // A single pick detail with any ORDER_STATUS_SC other than 30 fails the whole task.
            if (pickDetails.Any(x => x.ORDER_STATUS_SC != 30))
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(
                    Quantum.FrameWorkCore.WebUI.C.R("设备任务编号[{0}]的任务不是拣货状态"),
                    taskControlService.Task.DEVICE_INTERACTIVE_TASK_ID));
        }

        private List<shipping_pick_detail> GetPickDetails()
        {
            // ORDER_ID is a comma-separated list: for example "SO1,,SO2" gives SO1 and SO2,
            // because RemoveEmptyEntries drops the empty piece.
            var Ids = taskControlService.Task.ORDER_ID.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries).ToList();
            var lpnIds = taskDetails.Select(x => x.LPN_ID).ToList();
            var Skuids = taskDetails.Select(x => x.SKU_ID).ToList();
            // Each condition tests its whole list on its own, so a row passes when its order, SKU
            // and LPN each appear somewhere, not necessarily in the same task detail.
            return repo.GetByQuery<shipping_pick_detail>(x => Ids.Contains(x.SHIPPING_ORDER_ID) && Skuids.Contains(x.SKU_ID) && lpnIds.Contains(x.LPN_ID), true, false);
        }
    }
}
