/*
 * Application service built on AppServiceBase that adds only a read-only view of a private task
 * dispatch rule detail.
 */
using Quantum.Framework;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Base;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.ServiceCommon;
using Quantum.FrameWorkCore.JsonEx;
using FunctionStatusProxyService;
using SCM.WMS7.Service.Configration;
using SCM.WMS7.Service.Common.Impl;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class TaskDispatchRuleAppService : AppServiceBase
    {
        private task_dispatch_rule_detail detail;
        public TaskDispatchRuleAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        /// <summary>
        /// No member of this class assigns detail, so Detail returns null.
        /// </summary>
        public task_dispatch_rule_detail Detail { get => detail; }
    }
}
