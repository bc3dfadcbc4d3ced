using System.Collections.Generic;

namespace SCM.WMS7.DTO.Other.HangFire
{
    public interface ISyncService
    {
        /// <summary>Records the failed results (IS_OK "N") of an interface call in the operation error log.</summary>
        void SaveResult(List<SyncResult> results, string interfaceCode, string interfaceName, string platform, string isExternalSystem, string orderId, string orderType);
    }
}
