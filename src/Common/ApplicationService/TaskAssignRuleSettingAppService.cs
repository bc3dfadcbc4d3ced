/*
 * Application service that implements IAppService directly instead of deriving from
 * AppServiceBase. It therefore keeps the work context and both units of work in its own fields,
 * set once in the constructor, and exposes the two units of work through read-only properties.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Option;
using Quantum.FrameWorkCore.JsonEx;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Configration;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Impl;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Base;
using static SCM.WMS7.Service.Common.ServiceCommon.TaskAssignAssemblyService;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class TaskAssignRuleSettingAppService: IAppService
    {
        private IWmsWorkContext unity;

        private UnitOfWork<scmwmsContext> unitOfWork;

        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        public Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> UnitOfWork => this.unitOfWork;

        public SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap => this.unitOfWorkWrap;

        /// <summary>
        /// Public field that Detail returns. Detail has no setter, so any assignment has to go
        /// through this field.
        /// </summary>
        public task_assign_rule_set_detail detail;

        public task_assign_rule_set_detail Detail => this.detail;

        public TaskAssignRuleSettingAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }
    }
}
