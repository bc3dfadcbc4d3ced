/*
 * When the template's IS_ASSIGN_LOC_CONVERGE flag is "Y", gives each customer of the wave's orders
 * a converge point, with the rule chosen by comparing ASSIGN_LOC_CONVERGE_MODE to the ordinal of
 * an AssignLocConvergeMode value. One rule takes free customer-mode converge points, read 100 at a
 * time, for customers in route order and then ID order. Another gives every customer the wave's
 * own point. A third reuses the points these customers already hold in other open waves. Each row
 * gets a new GUID, the wave ID, status New and pick mode ALL, and the rows are exposed through
 * CustomerLocConverges; when the flag is off or no mode matches, the list stays null.
 */
using Quantum;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System.Collections.Generic;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using System.Linq;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo
{
    public partial class CalculatorPickTaskInfoCalcCustomerLocConvergeDecorator:CalculatorPickTaskInfoDecorator
    {
        List<wave_pick_task_customer_loc_cg> customerLocConverges;
        /// <summary>
        /// Keeps the paging state between GetLocConverges calls on the same instance: it is null
        /// until the first call, and its current page advances on every later call.
        /// </summary>
        SearchParameters locConvergesSearch;
        public CalculatorPickTaskInfoCalcCustomerLocConvergeDecorator(IWmsWorkContext unity) : base(unity)
        {
        }

        public override List<wave_pick_task_customer_loc_cg> CustomerLocConverges => customerLocConverges;

        protected override void Decorator()
        {
            if (!IsValid())
                return;

            // Modes are held as the string of the enum ordinal, which is why each comparison uses
            // Ordinal().ToString(). Any other value leaves customerLocConverges null.
            if (Template.ASSIGN_LOC_CONVERGE_MODE == AssignLocConvergeMode.客户自定义合流口.Ordinal().ToString())
                CalcCustomerLocConvergeByCustomer();
            else if (Template.ASSIGN_LOC_CONVERGE_MODE == AssignLocConvergeMode.波次自定义合流口.Ordinal().ToString())//需求 #117107 轉倉合流口需求
                CalcCustomerLocConvergeByWave();
            else if (Template.ASSIGN_LOC_CONVERGE_MODE == AssignLocConvergeMode.客户自动加单成功合流口.Ordinal().ToString())//需求 #80081 指派合流口与非客户加单合流口独立
                CalcCustomerLocConvergeByCustomerAppend();
        }

        /// <summary>
        /// 检查波次异常
        /// </summary>
        /// <param name="dataList"></param>
        private void CheckWaveCanByCustomerAppend(List<string> dataList)
        {
            if (dataList == null || !dataList.Any())
            {
                throw new BusinessException(
                    "没有非关闭的波次单,非客户加单情况,请检查!".R());
            }
        }

        /// <summary>
        /// 检查波次客户合流口异常
        /// </summary>
        /// <param name="dataList"></param>
        /// <param name="customerIds"></param>
        private void CheckLocConvergeCanByCustomerAppend(List<wave_pick_task_customer_loc_cg> dataList, List<string> waveIds, List<string> customerIds)
        {
            if (dataList == null || !dataList.Any())
            {
                throw new BusinessException(("未查询到波次["
                    + string.Join(",", waveIds) +
                    "]客户[" + string.Join(",", customerIds) + "],非客户加单情况,请检查!").R());
            }
        }

        /// <summary>
        /// Each customer of the wave (in route order, see SortCustomer) takes the next free customer
        /// converge point (GetLocConverges, page by page) with its pick volume; too few free points
        /// is a business error.
        /// </summary>
        private void CalcCustomerLocConvergeByCustomer()
        {
            // Null or empty customer IDs are dropped before sorting, so they get no converge
            // point.
            var customerIds = SortCustomer(Orders.Select(n => n.CUSTOMER_ID).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList());
            var volumes = GetPickTaskCustomerVolume();
            customerLocConverges = new List<wave_pick_task_customer_loc_cg>();
            var freeLocConverges = new Queue<location_converge>();
            foreach (var customerId in customerIds)
            {
                // The queue is refilled with the next page only when it is empty, e.g. 250
                // customers read pages 1, 2 and 3 of up to 100 points each.
                if (freeLocConverges.Count == 0)
                {
                    GetLocConverges().ForEach(freeLocConverges.Enqueue);
                }
                // An empty page means the free points have run out. Example: 120 free points for
                // 130 customers; page 2 yields 20, page 3 is empty, and this throws.
                if (freeLocConverges.Count == 0)
                {
                    throw new BusinessException(string.Format("WavePickTask_CreateWavePickTaskStrategy_000064".R(), "LOC_CONVERGE".R()));
                }
                // Customers missing from the volume dictionary get volume 0.
                customerLocConverges.Add(new wave_pick_task_customer_loc_cg
                {
                    GUID = CommonMethod.GenerateGUID(),
                    WAVE_ID = Wave.WAVE_ID,
                    CUSTOMER_ID = customerId,
                    LOC_CONVERGE = freeLocConverges.Dequeue().LOC_CONVERGE,
                    VOLUME = volumes.ContainsKey(customerId) ? volumes[customerId] : 0,
                    STATUS = CommonStatus.New,
                    PICK_MODE = "ALL"
                });
            }
        }

        /// <summary>
        /// Customer add-on orders: each customer of the wave keeps the converge point it already has
        /// in the other waves not closed or cancelled; no such wave, or no point for these
        /// customers there, is a business error.
        /// </summary>
        private void CalcCustomerLocConvergeByCustomerAppend()
        {
            var customerIds = Orders.Select(n => n.CUSTOMER_ID).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList();
            var closedStatus = new[] { WaveStatus.Closed.ToString(), WaveStatus.Cancelled.ToString() };
            var waveId = Wave.WAVE_ID;
            // Every other wave whose status is neither Closed nor Cancelled counts as a source of
            // existing points.
            var waveIds = Repo.GetQueryableByQuery<wave>(n => n.WAVE_ID != waveId && !closedStatus.Contains(n.WAVE_STATUS_SC), false)
                .Select(n => n.WAVE_ID).ToList();
            CheckWaveCanByCustomerAppend(waveIds);
            var existing = Repo.GetByQuery<wave_pick_task_customer_loc_cg>(n => waveIds.Contains(n.WAVE_ID) && customerIds.Contains(n.CUSTOMER_ID));
            CheckLocConvergeCanByCustomerAppend(existing, waveIds, customerIds);
            var volumes = GetPickTaskCustomerVolume();
            // Only customers that already have a row in those waves get a row here. A customer
            // with rows in several waves keeps the point of the first row returned.
            customerLocConverges = existing.GroupBy(n => n.CUSTOMER_ID)
                .Select(n => new wave_pick_task_customer_loc_cg
                {
                    GUID = CommonMethod.GenerateGUID(),
                    WAVE_ID = waveId,
                    CUSTOMER_ID = n.Key,
                    LOC_CONVERGE = n.First().LOC_CONVERGE,
                    VOLUME = volumes.ContainsKey(n.Key) ? volumes[n.Key] : 0,
                    STATUS = CommonStatus.New,
                    PICK_MODE = "ALL"
                }).ToList();
        }

        private void CalcCustomerLocConvergeByWave()
        {
            CheckWaveHasLocConverge();
            // Unlike the other modes, empty customer IDs are not filtered out here, and volume is
            // always 0 because every customer shares the wave's point.
            customerLocConverges = Orders.Select(n => n.CUSTOMER_ID).Distinct()
                .Select(n => new wave_pick_task_customer_loc_cg
                {
                    GUID = CommonMethod.GenerateGUID(),
                    WAVE_ID = Wave.WAVE_ID,
                    CUSTOMER_ID = n,
                    LOC_CONVERGE = Wave.LOC_CONVERGE,
                    VOLUME = 0,
                    STATUS = CommonStatus.New,
                    PICK_MODE = "ALL"
                }).ToList();
        }

        private void CheckWaveHasLocConverge()
        {
            if (string.IsNullOrEmpty(Wave.LOC_CONVERGE))
                throw new BusinessException(
                    string.Format("WavePickTask_CreateWavePickTaskStrategy_000064".R(), "LOC_CONVERGE".R()));
        }

        /// <summary>
        /// Folds the groups at positions typeMerges[1..] into the group at typeMerges[0]. Their
        /// modes are appended, their per-customer volumes are added into that group's dictionary in
        /// place, and the merged entries are removed from both lists. Removal runs from the last
        /// index backward, so typeMerges must be ascending for the earlier positions to stay valid.
        /// Example: types [[A],[B],[C]] with typeMerges [0,2] becomes [[A,C],[B]].
        /// </summary>
        private void MergeVolumGroupType(List<Dictionary<string, decimal>> customerVolumsGroupType,
            List<WavePickTaskMode[]> types, int[] typeMerges)
        {
            var mergeTypes = types[typeMerges[0]].ToList();
            var mergeCustomerVolums = customerVolumsGroupType[typeMerges[0]];
            for (int i = typeMerges.Length - 1; i > 0; i--)
            {
                mergeTypes.AddRange(types[typeMerges[i]]);
                foreach (var item in customerVolumsGroupType[typeMerges[i]])
                {
                    if (!mergeCustomerVolums.ContainsKey(item.Key))
                        mergeCustomerVolums.Add(item.Key, decimal.Zero);
                    mergeCustomerVolums[item.Key] += item.Value;
                }
                types.RemoveAt(typeMerges[i]);
                customerVolumsGroupType.RemoveAt(typeMerges[i]);
            }

            types[typeMerges[0]] = mergeTypes.ToArray();
        }

        private List<location_converge> GetLocConverges()
        {
            // The first call builds the filter for free, active, customer-mode points; every later
            // call moves on to the next page.
            if (locConvergesSearch == null)
                locConvergesSearch = BuildValidlocConvergeSearch();
            else
                locConvergesSearch.PageInfo.CurrentPage++;

            return Repo.GetByPage<location_converge>(locConvergesSearch).ToList();
        }

        private SearchParameters BuildValidlocConvergeSearch()
        {
            var search = CommonMethod.BuildSearchParameters(new ConditionItem[]
            {
                new ConditionItem {Field = "LOC_CONVERGE_STATUS", Value = LocConvergeStatus.Free},
                new ConditionItem {Field = "LOC_CONVERGE_Mode", Value = LocConvergeStyle.Customer},
                new ConditionItem {Field = "IS_ACTIVE", Value = "Y"},
            });

            // Points come sorted by CARGO_ORDER and then LOC_CONVERGE, so customers earlier in the
            // order get points earlier in that sort.
            search.PageInfo.SortField = "CARGO_ORDER,LOC_CONVERGE";
            search.PageInfo.PageSize = 100;

            return search;
        }

        /// <summary>
        /// Sorts customers by ID. If the template names an active route (LU_SHUN), customers with
        /// active details on it move to the front in SORT_ID order and the rest follow by ID.
        /// Example: [C,A,B] with route B then C gives [B,C,A].
        /// </summary>
        private List<string> SortCustomer(List<string> customerIds)
        {
            var customerSort = customerIds.OrderBy(n => n).ToList();
            if (!string.IsNullOrEmpty(Template.LU_SHUN))
            {
                var roadLoad = Repo.Get<road_order>(n => n.ROAD_ORDER_ID == Template.LU_SHUN && n.IS_ACTIVE == "Y");
                if (roadLoad != null)
                {
                    var sortIds = Repo.GetByQuery<road_order_detail>(n => n.ROAD_ORDER_ID == roadLoad.ROAD_ORDER_ID &&
                                                                          n.IS_ACTIVE == "Y" &&
                                                                          customerSort.Contains(n.CUSTOMER_ID))
                        .OrderBy(n => n.SORT_ID)
                        .Select(n => n.CUSTOMER_ID).ToList();
                    customerSort.RemoveAll(sortIds);
                    customerSort.InsertRange(0, sortIds);
                }
            }

            return customerSort;
        }

        private bool IsValid()
        {
            return Template.IS_ASSIGN_LOC_CONVERGE == "Y";
        }

    }
}
