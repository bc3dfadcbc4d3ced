/*
 * Base for processors that write back the outbound result of a WCS device task. A caller uses one
 * of the two Init overloads, then calls Exceute. One overload queries the task details by task and
 * LPN; the other takes a ready list. Exceute rejects an empty detail set and then hands over to
 * the subclass's Process. The constructor resolves the unit of work and the repository from the
 * given context, and subclasses share both.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service.Common.Processor.WCSProcessor
{
    /// <summary>
    /// WCS任务执行后的出库结果回写
    /// </summary>
    public abstract partial class WCSAbstratorProcessor
    {
        protected IWmsWorkContext unity;

        protected UnitOfWorkWrap<scmwmsContext> unitOfWork;

        protected CrudRepositoryBase repo;

        protected WCSAbstratorProcessor(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.unitOfWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            this.repo = unity.Resolve<CrudRepositoryBase>();
        }

        protected string taskId;

        protected string lpnId;

        public List<device_interactive_task_detail> TaskDetails { get; private set; }

        protected abstract void Process();

        public void Init(string taskId, string lpnId)
        {
            this.taskId = taskId;
            this.lpnId = lpnId;

            // Keeps taskId and lpnId for subclasses, then loads the details through the virtual
            // GetTaskDetails, so a subclass can change the lookup.
            Init(GetTaskDetails(taskId, lpnId));
        }

        /// <summary>
        /// Sets TaskDetails directly with no query; taskId and lpnId keep whatever values they had
        /// before.
        /// </summary>
        public void Init(List<device_interactive_task_detail> taskDetails)
        {
            this.TaskDetails = taskDetails;
        }

        public void Exceute()
        {
            // A null or empty TaskDetails throws BusinessException before Process runs. This
            // includes the case where Init was never called.
            CheckDetailExist();

            Process();
        }

        /// <summary>
        /// The device task's details for the LPN; an empty LPN takes every detail of the task.
        /// </summary>
        protected virtual List<device_interactive_task_detail> GetTaskDetails(string taskId, string lpnId)
        {
            var query = repo.GetQueryableByQuery<device_interactive_task_detail>(n => n.DEVICE_INTERACTIVE_TASK_ID == taskId, false);
            if (!string.IsNullOrEmpty(lpnId))
            {
                query = query.Where(n => n.LPN_ID == lpnId);
            }
            return query.ToList();
        }

        #region 验证
        private void CheckDetailExist()
        {
            if (TaskDetails == null || !TaskDetails.Any())
            {
                throw new BusinessException(C.R("设备任务明细不存在"));
            }
        }
        #endregion
    }
}
