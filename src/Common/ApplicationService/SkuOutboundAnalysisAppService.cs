/*
 * Starts the SKU outbound analysis for an id. ScopedTask.Run gives its callback a context, and
 * that context's session id, together with the warehouse id from the work context, builds the API
 * client that makes the call.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class SkuOutboundAnalysisAppService : AppServiceBase
    {
        public SkuOutboundAnalysisAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {

        }
        private void ExecuteAsync(string id)
        {
            // The task returned by ScopedTask.Run is not awaited, so this method does not wait for
            // the analysis.
            ScopedTask.Run(context => new Proxy.ThirdParty.WMSApisServiceClient(context.Identity.Ssid, CommonMethod.GetWhGid(Unity)).SkuOutboundAnalysis(id));
        }
    }
}
