/*
 * Completes the Load step of a load order through the shared execute flow. DoProcess requires the
 * order to be in PartLoad and every detail status to equal Load. The base class then stamps the
 * step's dates and sets LOAD_STATUS to the Load code.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using System.Linq;

namespace SCM.WMS7.Service.Outbound.LoadOrder.Processor
{
    /// <summary>
    /// 装车完成
    /// </summary>
    public class LoadCompleteProcessor : LoadOrderExecuteFlowAbstratorProcessor
    {
        public LoadCompleteProcessor(
            IWmsWorkContext unity, ILoadOrderRelatedData relatedData,
            UnitOfWorkWrap<scmwmsContext> unitOfWork,
            NextNumGenService nextNumberGenService,
            BaseService fillService
            ) : base(unity, relatedData, unitOfWork, nextNumberGenService, fillService)
        {

        }

        public override int Step => LoadOrderStatus.Load;

        /// <summary>
        /// 执行处理
        /// </summary>
        protected override void DoProcess()
        {
            CheckStatus(LoadOrderStatus.PartLoad.ToString());
            CheckDetailAllLoadCompleted();
        }

        private void CheckDetailAllLoadCompleted()
        {
            // Any single detail that is not at Load fails the call; with no details at all, Any is
            // false and the check passes.
            if (DetailStatus.Any(n => n != LoadOrderStatus.Load.ToString()))
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]存在还未装车完成的明细"), C.R("LOAD_ID"), Order.LOAD_ID));
            }
        }

        protected override void UpdateOrderInfo()
        {
            
        }
    }
}
