/*
 * Creates and edits SKU piece location optimization adjustments. Both paths hold back commits,
 * pass the DTO to the injected service, and commit once. Create also takes a lock with the NoWait
 * condition in the current warehouse. It hands Commit a callback that starts the ABC analysis for
 * the new id, through the API client in a scoped task. The processor and the flow processor
 * factory are stored by the constructor.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.AnalysisOptimize.SkuPieceLocOptimizeAdj;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class SkuPieceLocOptimizeAdjAppService : AppServiceBase
    {
        private ISkuPieceLocOptimizeAdjProcessor processor;
        private ISkuPieceLocOptimizeAdjService skuPieceLocOptimizeProcess;
        private ISkuPieceLocOptimizeAdjFlowProcessorFactory adjFlowProcessorFactory;


        public SkuPieceLocOptimizeAdjAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap, ISkuPieceLocOptimizeAdjService skuPieceLocOptimizeProcess, ISkuPieceLocOptimizeAdjFlowProcessorFactory adjFlowProcessorFactory, ISkuPieceLocOptimizeAdjProcessor processor) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.processor = processor;
            this.adjFlowProcessorFactory = adjFlowProcessorFactory;
            this.skuPieceLocOptimizeProcess = skuPieceLocOptimizeProcess;
        }


        public string Create(SkuPieceLocOptimizeAdjEditDTO entity)
        {
            // The lock name holds no id, so every create in the same warehouse contends for this
            // single lock.
            using (var locker = Quantum.Applications.QuantumLock.QuantumLockManagerProxy.GetQuantumLockManager("CreateSkuPieceLocOptimizeAdj", LockCondition: Quantum.Applications.QuantumLock.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                locker.SetWhId(CommonMethod.GetWhGid(Unity));
                locker.Lock();
                // The hold keeps Create's writes from being committed before
                // AppServiceCommon.Commit at the end.
                UnitOfWorkWrap.ProhibitCommit();
                string id = skuPieceLocOptimizeProcess.Create(entity);
                AppServiceCommon.Commit(this, () =>
                  {
                      // The new id is passed into the scoped task as id2 rather than captured, and
                      // the client is built from the task context's session id.
                      ScopedTask.Run<string>((context, id2) =>
                      {
                          WMSApisServiceClient client = new WMSApisServiceClient(context.Identity.Ssid, CommonMethod.GetWhGid(Unity));
                          client.SkuPieceLocABCAnalysis(id2);
                      }, id);
                  }
                );
                // The id is returned inside the using block, after Commit has been called.
                return id;
            }
        }

        /// <summary>
        /// Edit takes no lock and only holds the commit around the service call.
        /// </summary>
        public void Edit(SkuPieceLocOptimizeAdjEntityDTO entity)
        {
            UnitOfWorkWrap.ProhibitCommit();
            skuPieceLocOptimizeProcess.Edit(entity);
            AppServiceCommon.Commit(this);
        }
    }
}
