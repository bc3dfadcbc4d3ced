using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.DTO.Other.HangFire
{
    /// <summary>The results of interface calls, kept in the operation error log (operation_error_log).</summary>
    public class SyncService : ISyncService
    {
        private readonly IWmsWorkContext unity;

        public SyncService(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>
        /// One operation_error_log row per failed result (IS_OK "N"): the interface code and name, the platform as
        /// module, the order and its type, and the result's error message; written through the work context's unit
        /// of work (in its transaction when one is open; the caller commits).
        /// </summary>
        public void SaveResult(List<SyncResult> results, string interfaceCode, string interfaceName, string platform, string isExternalSystem, string orderId, string orderType)
        {
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            foreach (var result in (results ?? new List<SyncResult>()).Where(n => n.IS_OK == "N"))
            {
                global::SCM.WMS7.Service.Common.CommonMethod.OrderOperationErrorLog(new operation_error_log
                {
                    OPEARTION_INTERFACE_NAME = interfaceCode,
                    OPERATION_NAME = interfaceName,
                    OPEARTION_MODULE = platform,
                    ORDER_ID = orderId,
                    OPERATION_TYPE = orderType,
                    OPERATION_ERROR_CONTENT = result.ERROR_MSG
                }, unity, unitOfWork, unity.GetWhGid());
            }
        }
    }
}
