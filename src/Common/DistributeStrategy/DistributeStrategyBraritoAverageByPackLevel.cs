/*
 * Splits a total quantity across order detail lines one pack at a time, rotating through customers
 * so that later runs on the same day continue where the last run stopped. Init loads the customers
 * and clears the lazily built UDF3 rank table. InitDistributeTemporaryData loads today's stored
 * rotation records for the first detail's owner, SKU and lot, CalcDistributeQty allocates and
 * updates those records, and SaveDistributeTemporaryData inserts the records created during
 * allocation. In normal mode each pack-id/pack-level group keeps its own rotation position and the
 * groups are served in turns. In exceed mode a line's outstanding quantity is ignored, pack levels
 * are filled in order, and no position is recorded.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExtensionMethod;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DistributeStrategy
{
    /// <summary>
    /// BraritoAverageByPackLevel
    /// </summary>
    public class DistributeStrategyBraritoAverageByPackLevel : DistributeStrategyAbstract
    {
        /// <summary>
        /// Customers of the detail lines passed to Init; they are the source of the UDF3 rank
        /// table.
        /// </summary>
        List<customer> customers;

        /// <summary>
        /// Rotation records for the current owner, SKU and lot created today; it holds both loaded
        /// records and those created by RecordLastDistributeItem, and only the records without a
        /// GUID are inserted on save.
        /// </summary>
        List<distribute_customer> distributeCustomers;

        /// <summary>
        /// dic of udf3 for customer sort
        /// </summary>
        Dictionary<string, int> udf3SortDic;

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="ruleService"></param>
        public DistributeStrategyBraritoAverageByPackLevel(DistributeRuleService ruleService) : base(ruleService)
        {
            // Sets the base-class flag that marks this strategy as supporting exceed distribution.
            _isSupportExceedDistribute = true;
        }

        /// <summary>
        /// init
        /// </summary>
        /// <param name="list"></param>
        /// <param name="repo"></param>
        public override void Init(List<DistributeDetailQueryDTO> list, CrudRepositoryBase repo)
        {
            base.Init(list, repo);

            var customerIds = list.Select(n => n.CUSTOMER_ID).Distinct().ToList();

            customers = GetCustomers(customerIds);
            // Clearing the rank table makes Udf3SortDic rebuild it from the newly loaded customers
            // on next use.
            Reset();
        }

        public override bool IsFirstInit => true;

        /// <summary>
        /// reset
        /// </summary>
        void Reset()
        {
            udf3SortDic = null;
        }

        /// <summary>
        /// initial distribute customer temporary data
        /// </summary>
        /// <param name="list"></param>
        /// <param name="repo"></param>
        protected override void InitDistributeTemporaryData(List<DistributeDetailQueryDTO> list, CrudRepositoryBase repo)
        {
            if (list.Count == 0)
            {
                // With no details, distributeCustomers keeps whatever value it already had.
                return;
            }

            var lotAttr = list.First().LOT;
            if (lotAttr == null)
            {
                // Without lot data no stored record can be matched, so the rotation starts fresh;
                // records created during allocation are still collected in this list for saving.
                distributeCustomers = new List<distribute_customer>();
                return;
            }

            var first = list.First();
            var nowDate = DateTime.Now.Date;
            // Only records with no wave and the same owner, SKU, lot attribute 01 and SKU
            // property, created on today's date, are loaded, so the rotation restarts each day;
            // GROUP and PRIORITY are matched later in SortGroup.
            distributeCustomers = repo.GetByQuery<distribute_customer>(
                n =>
                    n.WAVE_ID == DataNull.TheNull
                    && n.OWNER_ID == first.OWNER_ID
                    && n.SKU_ID == first.SKU_ID
                    && n.LOT_ATTR01 == lotAttr.LOT_ATTR01
                    && n.SKU_PROPERTY == lotAttr.SKU_PROPERTY
                    //限制一天
                    && n.CREATED_DATE == nowDate);
        }

        /// <summary>
        /// Get Customers
        /// </summary>
        /// <param name="customerIds"></param>
        /// <returns></returns>
        protected virtual List<customer> GetCustomers(List<string> customerIds)
        {
            return RuleService.GetCustomers(customerIds);
        }

        /// <summary>
        /// 计算最终分配量
        /// </summary>
        /// <param name="totalQty"></param>
        /// <param name="list"></param>
        /// <returns></returns>
        public override decimal CalcDistributeQty(decimal totalQty, decimal packQty, List<DistributeDetailQueryDTO> list)
        {
            // The return value is the unallocated remainder, so zero or negative totals come back
            // unchanged.
            if (totalQty <= 0)
            {
                return totalQty;
            }

            if (this.RuleService.IsExceedDistribute)
            {
                // In exceed mode allocation follows CalcExceedDistributeQty and no rotation record
                // is updated.
                return CalcExceedDistributeQty(totalQty, packQty, list);
            }

            var initQty = totalQty;

            // Groups whose first line has the largest PACK_QTY come first, so in each pass the
            // bigger packs are offered before smaller ones.
            var packLevelGroup = list.GroupBy(n => new { n.PACK_ID, n.PACK_LEVEL }).OrderByDescending(n => n.First().PACK_QTY).ToArray();

            List<DistributeOneByOneGroup> distributeOneByOneGroup = new List<DistributeOneByOneGroup>(packLevelGroup.Length);
            foreach (var packGroup in packLevelGroup)
            {
                distribute_customer distributeCustomer = null;
                // SortGroup returns the customer order rotated to start after the customer
                // recorded last time, and returns that group's stored record, or null, through the
                // ref parameter.
                var sortWithCustomerIdList = SortGroup(GenerateUniqueKey(packGroup.Key.PACK_ID,packGroup.Key.PACK_LEVEL),packGroup.ToArray(), ref distributeCustomer);

                distributeOneByOneGroup.Add(new DistributeOneByOneGroup
                {
                    DistributeCustomer = distributeCustomer,
                    Items = sortWithCustomerIdList,
                    DistributeIndex = 0
                });
            }

            var removeList = new List<DistributeOneByOneGroup>();
            var lastServedItems = new Dictionary<DistributeOneByOneGroup, DistributeDetailQueryDTO>();

            // Snapshot of each group's full sorted list, taken before the loop removes lines; it
            // is used afterwards to restore Items and to locate the last served line.
            var dicDistributeOneByOne = distributeOneByOneGroup.ToDictionary(n => n, n => n.Items.ToList());
            // Each pass gives at most one pack to one line of every group, and passes repeat until
            // the quantity is used up or every group is empty.
            while (initQty > 0)
            {
                for (int i = 0; i < distributeOneByOneGroup.Count; i++)
                {
                    var groupDetail = distributeOneByOneGroup[i];
                    var detailItems = groupDetail.Items;
                    if (initQty <= 0)
                    {
                        break;
                    }
                    int index = groupDetail.DistributeIndex;
                    // Wraps round to the group's first line after its last one, continuing the
                    // rotation.
                    if (index >= detailItems.Count)
                    {
                        index = 0;
                    }
                    var item = detailItems[index];
                    // A line takes a whole pack only if both its outstanding quantity (ordered
                    // minus already distributed minus allocated in this run) and the remaining
                    // total cover the pack. Example: ORDER_QTY 10, DISTRIBUTED_QTY 4,
                    // DISTRIBUTE_QTY 3 and PACK_QTY 3 leave exactly 3, so the line qualifies.
                    if (item.PACK_QTY > 0 && item.ORDER_QTY - item.DISTRIBUTED_QTY - item.DISTRIBUTE_QTY >= item.PACK_QTY && initQty >= item.PACK_QTY)
                    {
                        initQty -= item.PACK_QTY;
                        item.DISTRIBUTE_QTY += item.PACK_QTY;

                        groupDetail.DistributeIndex = index + 1;
                        lastServedItems[groupDetail] = item;
                        if (initQty <= 0)
                        {
                            break;
                        }
                    }
                    else
                    {
                        // A line that cannot take a pack is dropped from the working list;
                        // DistributeIndex is left unchanged, so the next line moves into the same
                        // index and is tried in the next pass.
                        groupDetail.Items.Remove(item);
                        if (groupDetail.Items.Count == 0)
                        {
                            removeList.Add(groupDetail);
                        }
                    }
                }

                if (removeList.Count > 0)
                {
                    // Empty groups are removed after the pass rather than inside it, which keeps
                    // the index i valid during the pass.
                    distributeOneByOneGroup.RemoveAll(removeList);
                    removeList.Clear();
                }

                if (distributeOneByOneGroup.Count == 0)
                {
                    break;
                }
            }

            foreach (var group in dicDistributeOneByOne)
            {
                group.Key.Items = group.Value;
                DistributeDetailQueryDTO lastServed;
                // DistributeIndex becomes one past the last served line in the full list, or 0 if
                // the group served nothing; RecordLastDistributeItem then subtracts one. Example:
                // with order B,C,A and B then C served, the index becomes 2 and then 1, so C is
                // recorded and the next run starts at A.
                group.Key.DistributeIndex = lastServedItems.TryGetValue(group.Key, out lastServed) ? group.Value.IndexOf(lastServed) + 1 : 0;
            }

            distributeOneByOneGroup = dicDistributeOneByOne.Keys.ToList();
            RecordLastDistributeItem(distributeOneByOneGroup);

            // The remainder is positive when no line could take another whole pack.
            return initQty;
        }

        /// <summary>
        /// 计算最终分配量
        /// </summary>
        /// <param name="totalQty"></param>
        /// <param name="list"></param>
        /// <returns></returns>
        decimal CalcExceedDistributeQty(decimal totalQty, decimal packQty, List<DistributeDetailQueryDTO> list)
        {
            if (list.Count == 0 || totalQty <= 0)
            {
                return totalQty;
            }

            var initQty = totalQty;

            // Pack levels are tried from the highest key down; a lower level is used only after
            // every line of the higher level has been dropped because its pack exceeds the
            // remainder.
            var packLevelGroup = list.GroupBy(n => n.PACK_LEVEL).
                OrderByDescending(n => n.Key).ToArray();

            foreach (var packGroup in packLevelGroup)
            {
                // Within a level, lines are served by ORDER_PRIOR, then UDF3 rank, then
                // CUSTOMER_ID, with no stored rotation.
                var distributeItems = packGroup.OrderBy(n => n.ORDER_PRIOR).
                    ThenBy("CUSTOMER_ID", Udf3SortDic).ThenBy(n => n.CUSTOMER_ID).ToList();
                var removeDetailList = new List<DistributeDetailQueryDTO>(distributeItems.Count);

                while (initQty > 0)
                {
                    foreach (var item in distributeItems)
                    {
                        // The line's outstanding order quantity is not checked here, so a line may
                        // receive more than it ordered. Example: with 10 left and packs of 4 and
                        // 3, the first pass leaves 3, and the second pass drops the 4 and gives
                        // the 3, returning 0.
                        if (item.PACK_QTY > 0 && initQty >= item.PACK_QTY)
                        {
                            initQty -= item.PACK_QTY;
                            item.DISTRIBUTE_QTY += item.PACK_QTY;

                            if (initQty <= 0)
                            {
                                break;
                            }
                        }
                        else
                        {
                            removeDetailList.Add(item);
                        }
                    }

                    if (removeDetailList.Count > 0)
                    {
                        distributeItems.RemoveAll(removeDetailList);
                        removeDetailList.Clear();
                    }

                    if (distributeItems.Count == 0)
                    {
                        break;
                    }
                }

                if (initQty <= 0)
                {
                    break;
                }
            }

            return initQty;
        }

        /// <summary>
        /// Record Last Distribute Item
        /// </summary>
        /// <param name="distributeOneByOneGroup"></param>
        void RecordLastDistributeItem(List<DistributeOneByOneGroup> distributeOneByOneGroup)
        {
            foreach (var oneGroup in distributeOneByOneGroup)
            {
                // Turns one-past-last-served into the last served index; -1 means the group served
                // nothing, and its record is left as it is.
                oneGroup.DistributeIndex--;
                if (oneGroup.DistributeIndex >= 0)
                {
                    var distributeCustomer = oneGroup.DistributeCustomer;
                    if (distributeCustomer == null)
                    {
                        // A group without a stored record gets a new one keyed by the same
                        // priority and group key that SortGroup matches, so the next run on the
                        // same day finds it.
                        var groupDetail = oneGroup.Items.First();
                        distributeCustomer = new distribute_customer
                        {
                            WAVE_ID = DataNull.TheNull,
                            OWNER_ID = groupDetail.OWNER_ID,
                            SKU_ID = groupDetail.SKU_ID,
                            PRIORITY = groupDetail.Priority,
                            GROUP=GenerateUniqueKey(groupDetail.PACK_ID,groupDetail.PACK_LEVEL),
                        };

                        if (groupDetail.LOT != null)
                        {
                            distributeCustomer.Extend(groupDetail.LOT);
                        }

                        oneGroup.DistributeCustomer = distributeCustomer;
                        // Adding the record to distributeCustomers lets
                        // SaveDistributeTemporaryData insert it, because it has no GUID yet.
                        distributeCustomers.Add(distributeCustomer);
                    }

                    // The stored customer is overwritten with the customer of the last served
                    // line.
                    distributeCustomer.CUSTOMER_ID = oneGroup.Items[oneGroup.DistributeIndex].CUSTOMER_ID;
                }
            }
        }

        string GenerateUniqueKey(string packId,string packLevel)
        {
            return CommonMethod.GenerateUniqueKey(packId, packLevel);
        }

        /// <summary>
        /// Sort Group
        /// </summary>
        /// <param name="groupKey"></param>
        /// <param name="items"></param>
        /// <param name="distributeCustomer"></param>
        /// <returns></returns>
        List<DistributeDetailQueryDTO> SortGroup(string groupKey,DistributeDetailQueryDTO[] items, ref distribute_customer distributeCustomer)
        {
            var dic = Udf3SortDic;
            // Lines are ordered with the UDF3 rank dictionary looked up by CUSTOMER_ID, with
            // CUSTOMER_ID as the tie-breaker.
            IEnumerable<DistributeDetailQueryDTO> sortWithCustomerIdList = items.Sort("CUSTOMER_ID", dic).ThenBy(n => n.CUSTOMER_ID);

            if (items.Length > 0)
            {
                // The stored record is matched on the first line's priority and on the pack group
                // key.
                var priority = items[0].Priority;
                distributeCustomer = distributeCustomers.FirstOrDefault(n => n.PRIORITY == priority && n.GROUP == groupKey);

                if (distributeCustomer != null)
                {
                    var customerIdList = sortWithCustomerIdList.ToList();
                    var lastDistributeCustomer = distributeCustomer;
                    var lastDistributeItem = customerIdList.FirstOrDefault(n => n.CUSTOMER_ID == lastDistributeCustomer.CUSTOMER_ID);

                    if (lastDistributeItem != null)
                    {
                        var index = customerIdList.IndexOf(lastDistributeItem);
                        // If the last customer was at the end, the plain order already starts with
                        // the next customer, so no rotation is needed; if that customer is not in
                        // this group, the order is also left unchanged.
                        if (index < customerIdList.Count - 1)
                        {
                            var moveIndex = index;

                            var newSortWithCustomerIdList = new List<DistributeDetailQueryDTO>();
                            // Rotates the list so that the customer after the last served one
                            // comes first. Example: A,B,C with B served last becomes C,A,B.
                            newSortWithCustomerIdList.AddRange(customerIdList.GetRange(moveIndex + 1, customerIdList.Count - (moveIndex + 1)));
                            newSortWithCustomerIdList.AddRange(customerIdList.GetRange(0, moveIndex + 1));

                            sortWithCustomerIdList = newSortWithCustomerIdList;
                        }
                    }
                }
            }

            return sortWithCustomerIdList.ToList();
        }

        /// <summary>
        /// dic of udf3 for customer sort
        /// </summary>
        Dictionary<string, int> Udf3SortDic
        {
            get
            {
                if (udf3SortDic == null)
                {
                    // Built once per Init from the customers list; ToDictionary throws if two
                    // customers share a CUSTOMER_ID.
                    udf3SortDic = customers.ToDictionary(n => n.CUSTOMER_ID, n =>
                    {
                        var value = int.MaxValue;
                        // Non-numeric or empty UDF3 values rank as int.MaxValue, which places
                        // those customers after the numbered ones.
                        value = int.TryParse(n.CUSTOMER_UDF3, out value) ? value : int.MaxValue;
                        return value;
                    });
                }
                return udf3SortDic;
            }
        }

        /// <summary>
        /// DistributeCustomers
        /// </summary>
        protected List<distribute_customer> DistributeCustomers
        {
            get { return distributeCustomers; }
            set { distributeCustomers = value; }
        }

        /// <summary>
        /// 保存临时数据
        /// </summary>
        public override void SaveDistributeTemporaryData(UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            // distributeCustomers must already have been set by InitDistributeTemporaryData before
            // this call.
            if (distributeCustomers.Count == 0)
            {
                return;
            }

            foreach (var distributeCustomer in distributeCustomers)
            {
                // Only records created in this run lack a GUID and are inserted; loaded records,
                // including their changed CUSTOMER_ID, are not written by this method.
                if (string.IsNullOrEmpty(distributeCustomer.GUID))
                {
                    distributeCustomer.GUID = CommonMethod.GenerateGUID();
                    // Today's date matches the filter in InitDistributeTemporaryData, so the
                    // record is found again on later runs the same day.
                    distributeCustomer.CREATED_DATE = DateTime.Now.Date;

                    new BaseService().AutoFillModelData(distributeCustomer);
                    unitOfWorkWrap.Insert<distribute_customer>(distributeCustomer);
                }
            }
        }

        /// <summary>
        /// DistributeOneByOne
        /// </summary>
        class DistributeOneByOneGroup
        {
            /// <summary>
            /// object
            /// </summary>
            public List<DistributeDetailQueryDTO> Items { get; set; }

            /// <summary>
            /// 当前索引
            /// </summary>
            public int DistributeIndex { get; set; }

            /// <summary>
            /// distribute_customer
            /// </summary>
            public distribute_customer DistributeCustomer { get; set; }
        }
    }
}
