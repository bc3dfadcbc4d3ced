/*
 * Splits a total quantity evenly across customers that have outstanding order lines, working in
 * packs. Each round gives every remaining customer the same amount, capped at the smallest
 * outstanding need so that customer drops out. A leftover smaller than the customer count is
 * handed out one pack at a time, round-robin, starting after the customer served last, which is
 * stored in the rule service for the next call. Each customer's share is then spread over its own
 * lines, and line quantities are converted back to EA.
 */
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DistributeStrategy
{
    /// <summary>
    /// 客户均分策略
    /// </summary>
    public class DistributeStrategyByCustomerAverage : DistributeStrategyAbstract
    {
        public DistributeStrategyByCustomerAverage(DistributeRuleService ruleService) : base(ruleService)
        {
        }

        public override bool IsSupportSortByOrderDate
        {
            get
            {
                return false;
            }
        }

        public override decimal CalcDistributeQty(decimal totalQty, decimal packQty, List<DistributeDetailQueryDTO> list)
        {
            // Math.Round on decimal rounds halves to even by default, so 2.5 becomes 2 and 3.5
            // becomes 4.
            totalQty = Math.Round(totalQty, 0);
            if (totalQty <= 0)
            {
                return totalQty;
            }
            // Despite its name this holds EA, not packs; it is converted back to packs each time
            // it is averaged.
            decimal totalUomQty = this.PackUomToEA(totalQty, packQty);
            // Only lines with outstanding quantity take part; customerGroups is enumerated again
            // later to spread each customer's share over its lines.
            var customerGroups = list.Where(n => n.ORDER_QTY - n.DISTRIBUTED_QTY > 0).GroupBy(n => n.CUSTOMER_ID);

            // TOTAL_QTY is each customer's outstanding need in packs and may be fractional.
            var customerData = customerGroups.Select(n => new
            {
                CUSTOMER_ID = n.Key,
                TOTAL_QTY = this.PackUomFromEA(n.Sum(m => m.ORDER_QTY - m.DISTRIBUTED_QTY), packQty)
            }).ToList();


            Dictionary<string, decimal> distributeCustomers = new Dictionary<string, decimal>();
            // Keeps the original customer order, so the round robin can find where to resume after
            // customers are removed from customerData.
            var customerIdLoop = customerData.Select(n => n.CUSTOMER_ID).ToList();
            while (totalUomQty > 0)
            {
                if (customerData.Count == 0)
                {
                    break;
                }
                List<string> distributeCompleteCustomerIds = new List<string>();
                int customerCount = customerData.Count;
                // Example: 10 packs for needs of 2, 5 and 6 gives avgQty 3. The smallest need is
                // 2, so each customer gets 2, the first completes, and 4 packs remain. Next round
                // avgQty is 2, below the smallest remaining need of 3, so each gets 2: final
                // totals 2, 4, 4.
                decimal avgQty = Math.Floor(this.PackUomFromEA(totalUomQty, packQty) / customerCount);
                // Despite the name this is the smallest remaining need, because the values are
                // sorted ascending and the first is taken.
                var maxSurplus = customerData.Select(n => (n.TOTAL_QTY - (distributeCustomers.ContainsKey(n.CUSTOMER_ID) ? distributeCustomers[n.CUSTOMER_ID] : 0))).OrderBy(n => n).First();
                decimal distributeQty = 0;
                bool isCompleted = false;

                if (avgQty >= maxSurplus)
                {
                    distributeQty = maxSurplus;
                }
                else
                {
                    distributeQty = avgQty;
                    // Giving the floored average cannot complete anyone, so whatever is left is
                    // fewer packs than customers and goes to the round robin.
                    isCompleted = true;
                }
                if (distributeQty > 0)
                {
                    foreach (var c in customerData)
                    {
                        if (!distributeCustomers.ContainsKey(c.CUSTOMER_ID))
                        {
                            distributeCustomers.Add(c.CUSTOMER_ID, 0);
                        }
                        distributeCustomers[c.CUSTOMER_ID] = distributeCustomers[c.CUSTOMER_ID] + distributeQty;
                        if (c.TOTAL_QTY == distributeCustomers[c.CUSTOMER_ID])
                        {
                            distributeCompleteCustomerIds.Add(c.CUSTOMER_ID);
                        }
                    }
                    totalUomQty -= this.PackUomToEA(distributeQty, packQty) * customerCount;
                }
                else
                {
                    // An avgQty of 0 means fewer packs than customers remain, which also goes
                    // straight to the round robin.
                    isCompleted = true;
                }

                if (totalUomQty > 0 && isCompleted)
                {
                    // Example: 7 packs for three customers each needing 5 gives 2 each and leaves
                    // 1, which goes to the customer after the one recorded last time.
                    int nextDistributeCustomerIndex = this.GetNextDistributeCustomerIndex(customerData.Select(n => n.CUSTOMER_ID).ToList(), customerIdLoop);
                    string lastDistrbuteCustomer = null;
                    for (int i = nextDistributeCustomerIndex; i < customerData.Count; i++)
                    {
                        string customerId = customerData[i].CUSTOMER_ID;
                        if (!distributeCustomers.ContainsKey(customerId))
                        {
                            distributeCustomers.Add(customerId, 0);
                        }
                        // One pack, or less when the customer's remaining need is smaller.
                        decimal extraQty = Math.Min(1m, customerData[i].TOTAL_QTY - distributeCustomers[customerId]);
                        if (extraQty > 0)
                        {
                            lastDistrbuteCustomer = customerId;
                            distributeCustomers[customerId] += extraQty;
                            totalUomQty -= this.PackUomToEA(extraQty, packQty);
                            if (distributeCustomers[customerId] == customerData[i].TOTAL_QTY)
                            {
                                distributeCompleteCustomerIds.Add(customerId);
                            }
                        }
                        if (totalUomQty<=0 || distributeCompleteCustomerIds.Count == customerData.Count)
                        {
                            break;
                        }
                        if (i == customerData.Count - 1)
                        {
                            // Setting i to -1 wraps to index 0 after the loop increment, so the
                            // cycle continues until packs run out or every customer is complete.
                            i = -1;
                        }
                    }
                    // Records who received the last extra pack, or null if nobody did, so the next
                    // call starts its round robin after that customer.
                    this.RuleService.SetLastDistrbuteCustomer(lastDistrbuteCustomer);
                    customerData.RemoveAll(n => distributeCompleteCustomerIds.Contains(n.CUSTOMER_ID));
                }
                else
                {
                    customerData.RemoveAll(n => distributeCompleteCustomerIds.Contains(n.CUSTOMER_ID));
                }
            }
            foreach (var groupData in customerGroups)
            {
                if (distributeCustomers.ContainsKey(groupData.Key))
                {
                    decimal distributeGroupQty = distributeCustomers[groupData.Key];
                    // Each line takes at most its own outstanding packs, in group order, until the
                    // customer's share is used up; lines not reached keep their previous
                    // DISTRIBUTE_QTY.
                    while (distributeGroupQty > 0)
                    {
                        foreach (var item in groupData)
                        {
                            decimal maxDistributeQty = this.PackUomFromEA((item.ORDER_QTY - item.DISTRIBUTED_QTY), packQty);
                            if (distributeGroupQty > maxDistributeQty)
                            {
                                distributeGroupQty -= maxDistributeQty;
                                item.DISTRIBUTE_QTY = maxDistributeQty;
                            }
                            else
                            {
                                item.DISTRIBUTE_QTY = distributeGroupQty;
                                distributeGroupQty = 0;
                            }
                            if (distributeGroupQty == 0)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            foreach (var d in list)
            {
                // DISTRIBUTE_QTY was held in packs above; every entry in list, including those
                // without outstanding quantity, is multiplied back to EA.
                d.DISTRIBUTE_QTY = this.PackUomToEA(d.DISTRIBUTE_QTY, packQty);
            }
            // The remaining EA is converted back to packs as the undistributed amount.
            return this.PackUomFromEA(totalUomQty, packQty);
        }

        /// <summary>
        /// Maps the last distributed customer to an index in customerIds: the next customer after
        /// it in allCustomerIds, wrapping around, that is still in customerIds. Example: all A, B,
        /// C, D, current B, D and last B gives 1, since C is skipped and D sits at index 1. Last D
        /// wraps to A, which is skipped, then finds B at index 0.
        /// </summary>
        private int GetNextDistributeCustomerIndex(List<string> customerIds, List<string> allCustomerIds)
        {
            if (customerIds == null || customerIds.Count == 0)
            {
                return 0;
            }
            if (this.LastDistrbuteCustomer == null)
            {
                return 0;
            }
            // If the last customer is not in allCustomerIds, FindIndex returns -1, which is
            // incremented to 0, so the search starts at the first customer.
            int findIndex = allCustomerIds.FindIndex(n => n == this.LastDistrbuteCustomer.CUSTOMER_ID);
            if (findIndex == allCustomerIds.Count - 1)
            {
                findIndex = 0;
            }
            else
            {
                findIndex++;
            }
            for (int i = findIndex; i < allCustomerIds.Count; i++)
            {
                if (customerIds.Contains(allCustomerIds[i]))
                {
                    return customerIds.IndexOf(allCustomerIds[i]);
                }
                if (i == allCustomerIds.Count - 1)
                {
                    i = -1;
                }
            }
            return 0;
        }

        public override List<DistributeDetailQueryDTO> DefaultSort(List<DistributeDetailQueryDTO> list)
        {
            // Orders by CUSTOMER_ID into a new list, grouping each customer's lines together.
            return list.OrderBy(n => n.CUSTOMER_ID).ToList();
        }

        /// <summary>
        /// 客户均分策略，没有客户优先级的按照最大优先级加一设置优先级
        /// </summary>
        public override void SetSequence(List<DistributeDetailQueryDTO> list)
        {
            var customerIds = list.Select(n => n.CUSTOMER_ID).Distinct().ToList();
            var customerList = this.RuleService.GetCustomers(customerIds);
            foreach (var d in list)
            {
                var customer = customerList.FirstOrDefault(n => n.CUSTOMER_ID == d.CUSTOMER_ID);
                if (customer != null)
                {
                    if (customer.DISTRIBUTE_SEQUENCE.HasValue)
                    {
                        d.Sequence = customer.DISTRIBUTE_SEQUENCE.Value;
                    }
                }
            }
            // Max throws on an empty list. Lines whose customer has no DISTRIBUTE_SEQUENCE keep
            // Sequence 0 and are then set one above the highest sequence; if no sequence is above
            // 0, they all stay at 0.
            decimal maxSeq = list.Max(n => n.Sequence);
            if (maxSeq > 0)
            {
                maxSeq++;
                foreach (var d in list)
                {
                    if (d.Sequence == 0)
                    {
                        d.Sequence = maxSeq;
                    }
                }
            }
        }
    }
}
