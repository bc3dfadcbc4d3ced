/*
 * Application service for device task rules, holding one device_task_rule_detail exposed read-only
 * through Detail; its constructor only passes the work context and units of work to
 * AppServiceBase.
 */
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.Attribute;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Service;
using Quantum.FrameWorkCore.Utility;
using SCM.CommonTerms.CommonCore.Constant;
using SCM.WMS7.DTO.ConditionInput;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Output;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Exception;
using SCM.WMS7.Service.Common.QueryRelated;
using SCM.WMS7.Service.Common.RuleApp;
using SCM.WMS7.Model.TaskData;
using _device = SCM.WMS7.Model.Models.device;
using _operation = SCM.WMS7.Model.Models.operation;
using SCM.WMS7.Service.Common.Cache.Rule;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class DeviceTaskRuleAppService : AppServiceBase
    {
        private device_task_rule_detail detail;

        public DeviceTaskRuleAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
            : base(unity, unitOfWork, unitOfWorkWrap)
        {

        }

        /// <summary>
        /// Returns the stored field as is, with no copy or lookup.
        /// </summary>
        public device_task_rule_detail Detail
        {
            get { return detail; }
        }
    }
}
