/*
 * Cancels the Load step while keeping it marked as in progress. It adds no checks or updates of
 * its own, so the inherited cancel flow does the work. The order must be at the Load code; because
 * IsStepProcessing returns true, LOAD_STATUS becomes that code minus 10, the step's end date is
 * cleared and its begin date is kept.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.BaseClass.Service;

namespace SCM.WMS7.Service.Outbound.LoadOrder.Processor
{
    /// <summary>
    /// 取消装车完成
    /// </summary>
    public class CancelLoadCompleteProcessor : LoadOrderCancelFlowAbstratorProcessor
    {
        public CancelLoadCompleteProcessor(
            IWmsWorkContext unity,
            ILoadOrderRelatedData relatedData,
            UnitOfWorkWrap<scmwmsContext> unitOfWork,
            NextNumGenService nextNumberGenService,
            BaseService fillService
            ) : base(unity, relatedData, unitOfWork, nextNumberGenService, fillService)
        {
        }

        public override int Step => LoadOrderStatus.Load;

        protected override void DoProcess()
        {
          
        }

        protected override void UpdateOrderInfo()
        {
           
        }

        protected override bool IsStepProcessing()
        {
            return true;
        }
    }
}
