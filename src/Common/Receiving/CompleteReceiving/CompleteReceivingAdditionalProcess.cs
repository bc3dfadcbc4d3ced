/*
 * Runs after receiving is completed. Exceute passes the generated receipt detail history rows to
 * the resolved ILpnBomService, then asks that service to recalculate the CompleteInfo stored by
 * SetCompleteInfo. SetCompleteInfo has to be called first, or the recalculation gets null or the
 * info from an earlier call.
 */
using Quantum.Applications;
using Quantum.Applications.ServiceProxy;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Receiving.CompleteReceiving
{
    /// <summary>
    /// 完成收货额外的事情执行
    /// </summary>
    public class CompleteReceivingAdditionalProcess : IDataProcessor<receipt_detail_history>
    {
        private ILpnBomService _bomService;
        private CompleteInfo _completeInfo;

        public CompleteReceivingAdditionalProcess(Quantum.Framework.IWmsWorkContext unity)
        {
            _bomService = unity.Resolve<ILpnBomService>();
        }

        public void SetCompleteInfo(CompleteInfo completeInfo)
        {
            _completeInfo = completeInfo;
        }

        public void Exceute(List<receipt_detail_history> data)
        {
            // The rows go to the service before the recalculation call below, which receives only
            // the CompleteInfo.
            _bomService.SetRdhs(data);
            _bomService.RecalCulationCompleteInfo(_completeInfo);
        }
    }
}
