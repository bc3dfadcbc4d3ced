/*
 * Partial application service for carton rules. The shown part holds a constructor that forwards
 * to AppServiceBase, and a helper that walks a rule's details and removes each constraint they
 * reference.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.AppService;
using Quantum.FrameWorkCore.Validation;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common.DDLParser;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 装箱规则-应用服务
    /// </summary>
    public partial class CartonRuleAppService : AppServiceBase
    {
        public CartonRuleAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork,
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        /// <summary>
        /// Asks the given service for the rule's details and calls the one-argument
        /// DeleteConstraint once for each detail that has a non-empty CONSTRAINTS_ID. Details with
        /// a null or empty id are skipped, and a rule with no details does nothing.
        /// </summary>
        private void DeleteConstraint(ICartonRuleService service, string ruleId)
        {
            foreach (var item in service.GetDetails(ruleId))
            {
                if (!string.IsNullOrEmpty(item.CONSTRAINTS_ID))
                {
                    DeleteConstraint(item.CONSTRAINTS_ID);
                }
            }
        }

    }
}
