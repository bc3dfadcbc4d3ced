/*
 * Derives from AppServiceBase and passes the work context and both unit-of-work objects to the
 * base constructor. It also keeps the ReplenishmentService that its caller supplies, which is the
 * only state this class adds to the base.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Dapper;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Workbench;
using SCM.WMS7.DTO.Workbench.Enum;
using Newtonsoft.Json;
using SCM.WMS7.DTO;
using Quantum.Framework;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common.Processor.SuggestLocRule;
using Quantum.Framework;
using SCM.WMS7.DTO.Global;
using SCM.WMS7.DTO.Query.Order;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.Cache;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Dapper;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Workbench;
using Newtonsoft.Json;
using SCM.WMS7.Service.Layer;
using SCM.WMS7.Service.Inv.ReplenishmentProcess;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Global;
using SCM.WMS7.DTO.Edit.Mobile;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Inv;
using System.Collections.Concurrent;
using SCM.WMS7.Service.Common.PutawayLoc;
using SCM.WMS7.Service.Common.Processor.ReplenishmentRelayRuleSetProcess;
using SCM.WMS7.Service.Common.Processor.PutawayRuleProcess;
using SCM.WMS7.Service.Layer;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class ReplenishmentAppService : AppServiceBase
    {
        /// <summary>
        /// Assigned only in the constructor and never reassigned in this class, so it always refers
        /// to the instance the caller supplied.
        /// </summary>
        private ReplenishmentService replenishmentService;
        /// <summary>
        /// The ReplenishmentService is a fourth constructor argument; only the first three go to
        /// AppServiceBase, and this class keeps the fourth itself.
        /// </summary>
        public ReplenishmentAppService(
            IWmsWorkContext unity,
            UnitOfWork<scmwmsContext> unitOfWork,
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap,
            ReplenishmentService replenishmentService
            ) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            // Stored without a null check, so a null argument is accepted here and fails only when
            // the service is first used.
            this.replenishmentService = replenishmentService;
        }
    }
}
