/*
 * Runs the workbench assignment for one rule: the resolved IAssignWorkbenchProcessor is set up
 * with the rule id, then assigns, and one commit follows.
 */
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Workbench.Assign;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class AssignWorkbenchProcessorAppService : AppServiceBase
    {
        public AssignWorkbenchProcessorAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
               : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        public void Assign(string ruleId)
        {
            var bll = Unity.Resolve<IAssignWorkbenchProcessor>();
            // Init must precede Assign; an exception in either skips the commit below.
            UnitOfWorkWrap.ProhibitCommit();
            bll.Init(ruleId);
            bll.Assign();
            AppServiceCommon.Commit(this);
        }
    }
}
