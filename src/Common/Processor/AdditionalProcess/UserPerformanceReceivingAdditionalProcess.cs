/*
 * Records one receiving performance entry per batch for the users given through Init, using the
 * cached receipt's ids and the summed received quantity.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.UserPerformance;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.AdditionalProcess
{

    public class UserPerformanceReceivingAdditionalProcess : IDataProcessor<receipt_detail_history>
    {
        List<string> userIds;
        CacheReceiptRelatedData relatedData;
        IUserPerformanceService userPerformanceService;
        public UserPerformanceReceivingAdditionalProcess(CacheReceiptRelatedData relatedData, IUserPerformanceService userPerformanceService)
        {
            this.relatedData = relatedData;
            this.userPerformanceService = userPerformanceService;
        }
        public void Init(List<string> userIds)
        {
            this.userIds = userIds;
        }
        public void Exceute(List<receipt_detail_history> data)
        {
            // Returns when the batch is empty or no users are set, before First() would run on an
            // empty list.
            if (data.Count == 0 || userIds == null || userIds.Count == 0)
            {
                return;
            }
            var first = data.First();
            // The first row supplies owner, SKU and device for the whole batch. The quantity is
            // the sum of RECEIVED_QTY, where nulls add nothing, so rows of 4 and 6 record 10.
            userPerformanceService.Record(userIds, relatedData.GetOrder().RECEIPT_ID, relatedData.GetOrder().EXTERNAL_RECEIPT_ID, first.OWNER_ID, first.SKU_ID, "20", "IN", first.OPERATION_DEVICE_TYPE, data.Sum(n => n.RECEIVED_QTY).GetValueOrDefault());
        }
    }
}
