/*
 * Records one performance entry for a batch of picks, credited to the users given through Init and
 * tagged with the cached shipping order's ids.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.UserPerformance;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.AdditionalProcess
{

    public class UserPerformancePickAdditionalProcess : IPickAdditionProcess, IDataProcessor<shipping_pick_detail>
    {
        List<string> userIds;
        CacheShippingOrderRelatedData relatedData;
        IUserPerformanceService userPerformanceService;
        /// <summary>
        /// Per-pick decimal values that an outside caller can set.
        /// </summary>
        public Dictionary<shipping_pick_detail, decimal> Data { get; set; }
        public UserPerformancePickAdditionalProcess(CacheShippingOrderRelatedData relatedData, IUserPerformanceService userPerformanceService)
        {
            this.relatedData = relatedData;
            this.userPerformanceService = userPerformanceService;
        }
        /// <summary>
        /// Without user ids, Exceute records nothing.
        /// </summary>
        public void Init(List<string> userIds)
        {
            this.userIds = userIds;
        }
        public void Exceute(List<shipping_pick_detail> data)
        {
            // The guard comes before First() is called, so an empty batch never reaches it.
            if (data.Count == 0 || userIds == null || userIds.Count == 0)
            {
                return;
            }

            var first = data.First();
            // Owner, SKU and device come from the first pick only. The quantity is the sum of
            // PICKED_QTY, and null quantities add nothing. For example, picks of 2, null and 5
            // give 7.
            userPerformanceService.Record(userIds, relatedData.GetOrder().SHIPPING_ORDER_ID, relatedData.GetOrder().EXTERNAL_ORDER_ID, first.OWNER_ID, first.SKU_ID, "20", "PK", first.OPERATION_DEVICE_TYPE, data.Sum(n => n.PICKED_QTY).GetValueOrDefault());
        }
        public void SetSplitPickedIds(Dictionary<string, string> splitPickIds)
        {

        }
    }

}
