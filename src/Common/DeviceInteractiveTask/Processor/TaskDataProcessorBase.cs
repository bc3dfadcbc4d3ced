/*
 * Base class for device task data processors. Callers set options and, for a partial confirmation,
 * quantities per detail, and then call Execute, which refuses per-detail data unless the subclass
 * opts in and otherwise hands off to DoExecute. AfterExecute is an optional hook for follow-up
 * work.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.TaskData;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Processor
{
    public abstract class TaskDataProcessorBase: ITaskDataProcessor
    {
        /// <summary>
        /// Execution quantity for each detail; null means the whole task is executed.
        /// </summary>
        protected Dictionary<device_interactive_task_detail, decimal> processData;
        protected TaskDataExecuteOptions executeOptions;

        #region 取消执行任务

        public abstract void Cancel(ITaskData[] taskDatas);

        #endregion

        #region 执行任务

        protected abstract void DoExecute(ITaskData[] taskDatas);

        #endregion

        public void SetOptions(TaskDataExecuteOptions options)
        {
            executeOptions = options;
        }

        /// <summary>
        /// 明细执行数量
        /// 非空时不能执行下一步操作 <see cref="IsSupportExecuteByDetail"/>
        /// </summary>
        /// <param name="processData"></param>
        public void SetProcessData(Dictionary<device_interactive_task_detail, decimal> processData)
        {
            this.processData = processData;
        }

        public void Execute(ITaskData[] taskDatas)
        {
            CheckCanExecuteByDetails();
            DoExecute(taskDatas);
        }

        /// <summary>
        /// A subclass overrides this to return true if it accepts quantities per detail; the
        /// default rejects them.
        /// </summary>
        protected virtual bool IsSupportExecuteByDetail => false;

        private void CheckCanExecuteByDetails()
        {
            if (processData == null || IsSupportExecuteByDetail) return;

            //获取一个明细的设备任务ID,避免集合默认ToString的情况
            var deviceTaskId = processData.Keys.FirstOrDefault()?.DEVICE_INTERACTIVE_TASK_ID;

            // The task ID comes from the first detail key, so an empty dictionary still throws,
            // with an empty ID in the message.
            throw new BusinessException(string.Format("{0}[{1}]当前操作不支持部分确认".R(), "DEVICE_INTERACTIVE_TASK_ID".R(), deviceTaskId));
        }

        /// <summary>
        /// 设备任务后置逻辑
        /// </summary>
        public virtual void AfterExecute(bool isRunAsync = false)
        {
            
        }
    }
}
