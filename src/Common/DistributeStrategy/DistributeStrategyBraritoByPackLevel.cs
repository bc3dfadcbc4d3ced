/*
 * Hands out stock one pack level at a time. Init loads the customers found on the detail lines.
 * DefaultSort groups the lines by pack id and level, highest level first, gives each group a
 * Priority, and orders each group by order priority and then by customer rank. It also rotates
 * each group to start after a remembered distributeCustomer. CalcDistributeQty then fills the
 * lines in that order in whole packs, and SaveDistributeTemporaryData inserts the remembered
 * customer record when it has no GUID yet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.Common.DistributeStrategy
{
    public class DistributeStrategyBraritoByPackLevel : DistributeStrategyAbstract
    {
        private List<Model.Models.customer> customers;
        private Model.Models.distribute_customer distributeCustomer;

        public DistributeStrategyBraritoByPackLevel(DistributeRuleService ruleService) : base(ruleService)
        {
        }

        public override bool IsSupportSortByCustomer => false;
        public override bool IsSupportSortByOrderDate => false;
        public override bool IsFirstInit => true;

        public override void Init(List<DistributeDetailQueryDTO> list, CrudRepositoryBase repo)
        {
            base.Init(list, repo);
            // Duplicate customer ids are removed so each customer is fetched once; DefaultSort
            // needs this customers list to be filled first.
            List<string> customerIds = list.Select(n => n.CUSTOMER_ID).Distinct().ToList();
            this.customers = GetCustomers(customerIds);
        }

        protected override void InitDistributeTemporaryData(List<DistributeDetailQueryDTO> list, CrudRepositoryBase repo)
        {
            // An empty list or a line with no wave id makes this return without doing anything.
            if (list.Count == 0)
            {
                return;
            }
            string wave_id = list.First().WAVE_ID;
            if (string.IsNullOrEmpty(wave_id))
            {
                return;
            }

            string customerId = list.First().CUSTOMER_ID;
        }

        private List<Model.Models.customer> GetCustomers(List<string> customerIds)
        {
            return RuleService.GetCustomers(customerIds);
        }

        public override List<DistributeDetailQueryDTO> DefaultSort(List<DistributeDetailQueryDTO> list)
        {
            var newList = new List<DistributeDetailQueryDTO>();
            // 先按packid包装等级分组,倒序排序，然后把数量大的排在前面
            var groups = list.GroupBy(n => new { n.PACK_ID, n.PACK_LEVEL }).OrderByDescending(n => n.Key.PACK_LEVEL).ThenByDescending(n => n.First().PACK_QTY);

            // CUSTOMER_UDF3 is read as a numeric rank; an empty or non-numeric value becomes
            // int.MaxValue, which puts that customer last. Two customers with the same CUSTOMER_ID
            // make ToDictionary throw.
            var customerSortDict = customers.ToDictionary(n => n.CUSTOMER_ID, n =>
            {
                int result = int.MaxValue;
                result = int.TryParse(n.CUSTOMER_UDF3, out result) ? result : int.MaxValue;
                return result;
            });
            int index = 0;
            foreach (var item in groups)
            {
                foreach (var data in item)
                {
                    // Every line in a group gets the group's position, starting at 0 for the
                    // highest pack level.
                    data.Priority = index;
                }
                index++;
                // The custom ThenBy on CUSTOMER_ID with customerSortDict sits between ORDER_PRIOR
                // and the plain customer-id tie-break.
                IEnumerable<DistributeDetailQueryDTO> newGroup = item.OrderBy(n => n.ORDER_PRIOR).ThenBy("CUSTOMER_ID", customerSortDict).ThenBy(n => n.CUSTOMER_ID);

                if (distributeCustomer != null)
                {
                    var tList = newGroup.ToList();
                    var itemSkip = tList.FirstOrDefault(n => n.CUSTOMER_ID == distributeCustomer.CUSTOMER_ID);
                    if (itemSkip != null)
                    {
                        // Rotation example: the order [A,B,C,D] with remembered customer B becomes
                        // [C,D,A,B]. If B is already last, the order stays the same.
                        var startIndex = tList.IndexOf(itemSkip);
                        if (startIndex < tList.Count - 1)
                        {
                            var newItemGroup = new List<DistributeDetailQueryDTO>();
                            newItemGroup.AddRange(tList.GetRange(startIndex + 1, tList.Count - (startIndex + 1)));
                            newItemGroup.AddRange(tList.GetRange(0, startIndex + 1));
                            newGroup = newItemGroup;
                        }
                    }
                }
                newList.AddRange(newGroup);
            }
            return newList;
        }

        public override decimal CalcDistributeQty(decimal totalQty, decimal packQty, List<DistributeDetailQueryDTO> list)
        {
            // A zero or negative total is returned unchanged and no line is given anything.
            if (totalQty <= 0)
            {
                return totalQty;
            }
            decimal surplusQty = totalQty;
            DistributeDetailQueryDTO lastDistributeItem = null;
            foreach (var item in list)
            {
                if (item.PACK_QTY <= 0)
                {
                    continue;
                }
                // A line whose pack is bigger than what is left is skipped, but a later line with
                // a smaller pack can still be filled.
                if (surplusQty < item.PACK_QTY)
                {
                    continue;
                }
                // Example: PACK_QTY 6, ORDER_QTY 20, DISTRIBUTED_QTY 2 gives 3 whole packs; a
                // surplus of 25 gives 4 packs; the smaller value, 3 packs, adds 18 and leaves 7.
                // With PACK_QTY 1 nothing is floored, so fractions pass through.
                var itemPackCanDistributeQty = (item.ORDER_QTY - item.DISTRIBUTED_QTY) / item.PACK_QTY;
                var totalPackQty = surplusQty / item.PACK_QTY;
                if (item.PACK_QTY > 1)
                {
                    itemPackCanDistributeQty = Math.Floor(itemPackCanDistributeQty);
                    totalPackQty = Math.Floor(totalPackQty);
                }
                if (itemPackCanDistributeQty <= 0)
                {
                    continue;
                }
                var result = Math.Min(totalPackQty, itemPackCanDistributeQty);
                surplusQty -= result * item.PACK_QTY;
                item.DISTRIBUTE_QTY += result * item.PACK_QTY;
                lastDistributeItem = item;
                if (surplusQty <= 0)
                {
                    break;
                }
            }

            // When totalQty is positive, the list must not be empty, because Last throws on an
            // empty list.
            if (lastDistributeItem != list.Last() || distributeCustomer != null)
            {
                RecordLastDistributeItem(lastDistributeItem);
            }
            // The return value is the quantity still not handed out, in the same units as
            // totalQty.
            return surplusQty;
        }

        private void RecordLastDistributeItem(DistributeDetailQueryDTO lastDistributeItem)
        {
        }

        public override void SaveDistributeTemporaryData(Common.EFEx.UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap)
        {
            // Without a remembered customer there is nothing to save. A record that already has a
            // GUID is treated as already stored and is not inserted again.
            if (distributeCustomer == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(distributeCustomer.GUID))
            {
                distributeCustomer.GUID = CommonMethod.GenerateGUID();
                new Quantum.FrameWorkCore.BaseClass.Service.BaseService().AutoFillModelData(distributeCustomer);
                unitOfWorkWrap.Insert(distributeCustomer);
            }
        }
    }
}
