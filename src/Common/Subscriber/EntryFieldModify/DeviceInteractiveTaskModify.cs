/*
 * Handler for changed device_interactive_task entities: it accepts every entry and, when
 * processed, passes the current warehouse id to the task-scheduler data generator.
 */
using Dapper;
using Quantum.Applications.Process.GenerateData;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Ioc.Contract;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Subscriber.EntryFieldModify
{
    /// <summary>
    /// 设备交互任务修改
    /// </summary>
    public class DeviceInteractiveTaskModify : IEntityModify
    {
        private IWmsWorkContext wmsWorkContext;

        private UnitOfWork<scmwmsContext> unitOfWork;

        private ITaskSchedulerGenerateProcessData taskSchedulerGenerate;

        public DeviceInteractiveTaskModify(IWmsWorkContext wmsWorkContext, UnitOfWork<scmwmsContext> unitOfWork, ITaskSchedulerGenerateProcessData taskSchedulerGenerate)
        {
            this.unitOfWork = unitOfWork;
            this.wmsWorkContext = wmsWorkContext;
            this.taskSchedulerGenerate = taskSchedulerGenerate;
        }

        /// <summary>
        /// Accepts every entry without inspecting it; filtering is left to the subscriber's topic
        /// registration.
        /// </summary>
        public bool IsValid(object entry)
        {
            return true;
        }

        /// <summary>
        /// Ignores the entry itself; only the warehouse id from CommonMethod.GetWhGid is handed to
        /// SetWarehouse.
        /// </summary>
        public void Process(object entry)
        {
            //触发任务发生
            taskSchedulerGenerate.SetWarehouse(CommonMethod.GetWhGid(wmsWorkContext));
        }
    }
}
