using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.UserPerformance
{
    /// <summary>
    /// 用户操作绩效服务接口
    /// </summary>
    public interface IUserPerformanceService
    {
        /// <summary>
        /// 记录绩效
        /// </summary>
        void Record(List<string> userIds, string workOrderId, string externalOrderId, string ownerId, string skuId, string createMode,
            string workType, string operationDeviceType, decimal qty);
    }
}
