/*
 * Distribution for fresh stock, which picks between a first pass and a rate-based pass. Init sets
 * isFirstRate when some customer has nothing distributed on any of its lines, and
 * isDistributedOver when no line still has open order quantity. Init must run before
 * NeedGroupByPriority or CalcDistributeQty, because both read .Value on these nullable flags. On a
 * first pass CalcDistributeQty gives each untouched customer one pack; otherwise it hands the work
 * to DistributeStrategyByCustomerRate. SetSequence copies each customer's distribute sequence onto
 * its lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.DistributeStrategy
{
    public class DistributeStrategyBraritoFresh : DistributeStrategyAbstract
    {
        /// <summary>
        /// 是否为首次全场分配,用来判断下面的分配策略
        /// </summary>
        private bool? isFirstRate;
        /// <summary>
        /// 是否已经分配完了,用来判断下面是否全部按原来的数量进行分配
        /// </summary>
        private bool? isDistributedOver;
        public DistributeStrategyBraritoFresh(DistributeRuleService ruleService) : base(ruleService)
        {
            _isSupportExceedDistribute = true;
        }


        public override bool IsSupportSortByOrderDate => false;

        public override bool NeedGroupByPriority(List<DistributeDetailQueryDTO> list)
        {
            // Lines are grouped by priority only in the rate-based pass while open quantity
            // remains.
            return !isFirstRate.Value && !isDistributedOver.Value;
        }
        public override void Init(List<DistributeDetailQueryDTO> list, CrudRepositoryBase repo)
        {
            // Example: customer A has lines with 0 and 5 distributed, and customer B has only 0s;
            // B has nothing, so this is a first pass.
            isFirstRate = list.GroupBy(n => n.CUSTOMER_ID).Any(n => !n.Any(m => m.DISTRIBUTED_QTY > 0));
            isDistributedOver = !list.Any(n => n.ORDER_QTY > n.DISTRIBUTED_QTY);
        }

        public override decimal CalcDistributeQty(decimal totalQty, decimal packQty, List<DistributeDetailQueryDTO> list)
        {
            // Math.Round with no mode rounds a half to the even number, so 2.5 becomes 2 and 3.5
            // becomes 4.
            totalQty = Math.Round(totalQty, 0);
            if (totalQty <= 0)
            {
                return totalQty;
            }
            if (isFirstRate.Value)
            {
                return FirstDistributeQty(totalQty, packQty, list);
            }
            // A new rate strategy is made on each call; already distributed quantities are left
            // out of its rate, and going over the order is allowed only when every line is already
            // fulfilled.
            DistributeStrategyByCustomerRate distribute = new DistributeStrategyByCustomerRate(RuleService);
            distribute.SetIncludeDistributed(false);
            if (isDistributedOver.Value)
            {
                distribute.SetSupportExceedDistribute(true);
            }
            return distribute.CalcDistributeQty(totalQty, packQty, list);
        }

        /// <summary>
        /// 第一次混合分配打混后库存
        /// 所有客户非必须分配，都先分配1箱
        /// </summary>
        /// <param name="totalQty"></param>
        /// <param name="packQty"></param>
        /// <param name="list"></param>
        /// <returns></returns>
        private decimal FirstDistributeQty(decimal totalQty, decimal packQty, List<DistributeDetailQueryDTO> list)
        {
            var surplusQty = PackUomToEA(totalQty, packQty);
            var groupList = list.GroupBy(n => n.CUSTOMER_ID);
            foreach (var item in groupList)
            {
                // A customer's single pack is added to that customer's first line.
                var packItem = item.First();
                // A customer with anything already distributed gets no pack, but the loop still
                // moves on to the next customer.
                if (item.All(m => m.DISTRIBUTED_QTY == 0))
                {
                    packItem.DISTRIBUTE_QTY += packQty;
                    surplusQty -= packQty;
                }

                // Example, in surplusQty's units: surplus 25 and packQty 10 with untouched
                // customers A, B, C gives A 10 (15 left), then B 10 (5 left), then stops; C gets
                // nothing.
                if (surplusQty == 0)
                {
                    break;
                }
                if (surplusQty < packQty)
                {
                    // 剩余数量如果小于箱子上的数量,不分配
                    break;
                }
            }

            return PackUomFromEA(surplusQty, packQty);
        }

        private int GetNextDistributeCustomerIndex(List<string> customerIds, List<string> allCustomerIds)
        {
            if (customerIds == null || customerIds.Count == 0)
            {
                return 0;
            }
            if (LastDistrbuteCustomer == null)
            {
                return 0;
            }
            var index = allCustomerIds.FindIndex(n => n == LastDistrbuteCustomer.CUSTOMER_ID);
            if (index == allCustomerIds.Count - 1)
            {
                index = 0;
            }
            else
            {
                index = index + 1;
            }

            for (int i = index; i < allCustomerIds.Count; i++)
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
            // A plain sort by customer id; it does not use customer rank or order priority.
            return list.OrderBy(n => n.CUSTOMER_ID).ToList();
        }
        public override void SetSequence(List<DistributeDetailQueryDTO> list)
        {
            var customerIds = list.Select(n => n.CUSTOMER_ID).Distinct().ToList();
            // Lines whose customer is not found, or has no DISTRIBUTE_SEQUENCE, keep their current
            // Sequence.
            var customers = RuleService.GetCustomers(customerIds);
            foreach (var item in list)
            {
                var customer = customers.FirstOrDefault(n => n.CUSTOMER_ID == item.CUSTOMER_ID);
                if (customer != null)
                {
                    if (customer.DISTRIBUTE_SEQUENCE != null)
                    {
                        item.Sequence = customer.DISTRIBUTE_SEQUENCE.Value;
                    }
                }
            }
            // Example: sequences 3, 0, 1 give a maximum of 3, so the 0 becomes 4. If every
            // sequence is 0, nothing changes. An empty list makes Max throw.
            var maxSequenceNo = list.Max(n => n.Sequence);
            if (maxSequenceNo > 0)
            {
                maxSequenceNo = maxSequenceNo + 1;
                foreach (var item in list)
                {
                    if (item.Sequence == 0)
                    {
                        item.Sequence = maxSequenceNo;
                    }
                }
            }
        }
    }
}
