/*
 * Records performance for a set of users against one work order, owner, SKU and quantity.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.UserPerformance
{
    public interface IUserPerformanceService
    {
        void Record(List<string> userIds, string workOrderId, string externalOrderId, string ownerId, string skuId, string createMode, string workType, string operationDeviceType, decimal qty);
    }
}
