/*
 * Limits how many distinct values of a customer-chosen lot field one order detail may be shipped
 * from. It is active only when the trade partner has a customer with a limit field and a positive
 * kind count, taken from the detail or else the customer. When active, it gathers all candidate
 * inventory from the wrapped provider and records the rule each item came from. It then groups the
 * items by lot key and lets a kind-limit calculator pick the groups for the remaining quantity. If
 * the provider needs allocation, it allocates the picked inventory rule by rule until the
 * remaining quantity reaches zero.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.QtyKindLimit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Inv.InvProvide
{
    /// <summary>
    /// 生产批次种类限制
    /// </summary>
    public class ShippingOrderDetailInvLotLimitInvProvide : ShippingOrderDetailInvProvideChain
    {
        /// <summary>
        /// 往来单位缓存数据
        /// </summary>
        private CacheParterData parterData;
        /// <summary>
        /// Creates the calculator that chooses lot groups for a given kind count.
        /// </summary>
        private IQtyKindLimitFactory kindLimitFactory;

        /// <summary>
        /// Cached kind count; null until LotKindQty is first read.
        /// </summary>
        private int? lotKindQty;

        /// <summary>
        /// 预分配规则明细
        /// </summary>
        private List<allocate_rule_detail> rules;
        /// <summary>
        /// 预分配规则明细分组
        /// </summary>
        private Dictionary<vinventory, allocate_rule_detail> ruleGroups;

        public ShippingOrderDetailInvLotLimitInvProvide(IQtyKindLimitFactory kindLimitFactory, CacheShippingOrderRelatedData relatedData, CacheParterData parterData) : base(relatedData)
        {
            this.kindLimitFactory = kindLimitFactory;
            this.parterData = parterData;
        }

        /// <summary>
        /// The detail's SHIPPING_LOT_KINDS_QTY is used when positive, otherwise the customer's,
        /// otherwise 0. For example, detail 0 and customer 2 gives 2. The value is computed once
        /// per instance.
        /// </summary>
        private int LotKindQty
        {
            get
            {
                if (!lotKindQty.HasValue)
                {
                    customer customer = this.Customer;
                    if (provide.Detail.SHIPPING_LOT_KINDS_QTY.GetValueOrDefault() > 0)
                    {
                        lotKindQty = Convert.ToInt32(this.provide.Detail.SHIPPING_LOT_KINDS_QTY);
                    }
                    else if (customer.SHIPPING_LOT_KINDS_QTY.GetValueOrDefault() > 0)
                    {
                        lotKindQty = Convert.ToInt32(customer.SHIPPING_LOT_KINDS_QTY);
                    }
                    else
                    {
                        lotKindQty = 0;
                    }
                }
                return lotKindQty.Value;
            }
        }

        /// <summary>
        /// Not cached: each read fetches the partner and customer again. Returns null when the
        /// partner has no customer id.
        /// </summary>
        private customer Customer
        {
            get
            {
                shipping_trade_partner parter = this.relatedData.GetParter();
                if (string.IsNullOrEmpty(parter.CUSTOMER_ID))
                {
                    return null;
                }
                return this.parterData.GetCustomer(parter.CUSTOMER_ID);
            }
        }

        public override bool IsHandle()
        {
            // The null customer is checked first, so the later checks can read its fields.
            if (Customer == null)
            {
                return false;
            }
            if (string.IsNullOrEmpty(Customer.SHIPPING_LOT_LIMIT_FIELD))
            {
                return false;
            }
            if (LotKindQty <= 0)
            {
                return false;
            }
            return true;
        }

        protected override void Validition()
        {
            this.CheckLotKindsQty();
            this.CheckStockupRule();
        }

        private void CheckLotKindsQty()
        {
            // Counts above 2 are rejected, so only 1 or 2 lot kinds pass validation.
            if (LotKindQty > 2)
            {
                throw new BusinessException(C.R("InvFunction_00010"));
            }
        }

        private void CheckStockupRule()
        {
            // Applies only when the wrapped provider is a stockup provider. The limit field must
            // be one of its track fields and a property of vinventory, since grouping later keys
            // inventory on that field.
            IShippingOrderDetailStockupInvProvide allocateProvide = provide as IShippingOrderDetailStockupInvProvide;
            if (allocateProvide != null)
            {
                customer customer = this.Customer;
                if (!allocateProvide.TrackFields.Contains(customer.SHIPPING_LOT_LIMIT_FIELD))
                {
                    throw new BusinessException(C.R("InvFunction_00011"));
                }
                if (typeof(vinventory).GetProperty(customer.SHIPPING_LOT_LIMIT_FIELD) == null)
                {
                    throw new BusinessException(C.R("InvFunction_00012").FormatStr(customer.SHIPPING_LOT_LIMIT_FIELD));
                }
            }
        }

        protected override IEnumerable<List<vinventory>> GetInnerInvs()
        {
            // With no provider set, an empty sequence is returned.
            if (this.provide == null)
            {
                return new List<List<vinventory>>();
            }
            this.provide.FilterSameInv();

            // The provider's allocation flag is off while candidates are gathered. It is turned
            // back on only if the provider needs allocation.
            provide.SetAllocateInv(false);
            //需要先找所有符合条件的库存
            List<vinventory> invs = this.GetProvideInvs();
            //计算批次种类
            List<List<vinventory>> invList = this.CalcKindLimit(invs);
            //分配
            if (!this.provide.IsNeedAllocateInv)
            {
                // A provider that does not allocate gets the limited lot list as is.
                return invList;
            }
            provide.SetAllocateInv(true);
            return this.AllocationInvs(invList, this.ruleGroups, this.rules);
        }

        private List<List<vinventory>> CalcKindLimit(List<vinventory> vinventory)
        {
            List<List<vinventory>> result = new List<List<vinventory>>();
            //获得按批次属性分组的信息
            List<string> lotSeq = new List<string>();
            Dictionary<string, InvLotLimit> lotInvs = new Dictionary<string, InvLotLimit>();
            foreach (vinventory inv in vinventory)
            {
                string key = CommonMethod.GenerateUniqueKey(inv, Customer.SHIPPING_LOT_LIMIT_FIELD);
                if (!lotInvs.ContainsKey(key))
                {
                    lotSeq.Add(key);
                    lotInvs.Add(key, new InvLotLimit()
                    {
                        Invs = new List<vinventory>()
                    });
                }
                InvLotLimit invLimit = lotInvs[key];
                invLimit.Invs.Add(inv);
                // A null available quantity counts as 0.
                invLimit.AvailableQty += (inv.AVAILABLE_QTY ?? 0);
            }
            IQtyKindLimit limit = this.kindLimitFactory.Create(this.LotKindQty);

            decimal[] availableQtys = lotSeq.Select(n => lotInvs[n].AvailableQty).ToArray();
            //取出限制批次类型数对应的批次
            var seqs = limit.Calc(availableQtys, this.provide.SurplusQty);

            // One chosen group is returned as its own list. Several groups are merged into one
            // list. The result always holds a single list.
            if (seqs.Count == 1)
            {
                string key = lotSeq[seqs.Get(0)];
                result.Add(lotInvs[key].Invs);
            }
            else
            {
                List<string> keys = seqs.Select(n => lotSeq.Get(n)).ToList();
                // The set is used only for membership, so filtering the original list keeps the
                // inventory's first order rather than group order.
                HashSet<vinventory> lotLimitInvs = keys.SelectMany(n => lotInvs[n].Invs).ToHashSet();
                result.Add(vinventory.Where(n => lotLimitInvs.Contains(n)).ToList());
            }

            return result;
        }

        //根据库存的预拣配所将库存分组
        private List<vinventory> GetProvideInvs()
        {
            List<vinventory> invs = new List<vinventory>();
            // Rebuilt on each call; AllocationInvs uses these to map inventory back to rules and
            // to order the rules.
            ruleGroups = new Dictionary<vinventory, allocate_rule_detail>();
            rules = new List<allocate_rule_detail>();

            foreach (List<vinventory> inv in provide.GetInvs())
            {
                invs.AddRange(inv);

                // Rule is read while each list is enumerated and is recorded as that list's rule;
                // rules keeps the order the lists came in.
                allocate_rule_detail rule = provide.Rule;
                rules.Add(rule);
                foreach (vinventory v in inv)
                {
                    // Dictionary.Add throws if the same inventory object appears twice;
                    // FilterSameInv runs before this in GetInnerInvs.
                    ruleGroups.Add(v, rule);
                }
            }
            return invs;
        }

        /// <summary>
        /// 分配库存
        /// </summary>
        /// <param name="allInvs">所有库存清单，每个批次库存算成一个库存清单</param>
        /// <param name="ruleGroups">规则分组</param>
        /// <param name="rules">规则顺序</param>
        /// <returns></returns>
        private IEnumerable<List<vinventory>> AllocationInvs(List<List<vinventory>> allInvs, Dictionary<vinventory, allocate_rule_detail> ruleGroups, List<allocate_rule_detail> rules)
        {
            List<List<vinventory>> result = new List<List<vinventory>>();
            // One remaining quantity is shared across all lists and rules and passed by ref, so
            // each AllocateInv call sees what earlier calls left.
            decimal surplusQty = this.provide.SurplusQty;
            foreach (List<vinventory> item in allInvs)
            {
                // Splits the list by source rule, so allocation follows rule order, not inventory
                // order.
                var group = item.GroupBy(n => ruleGroups[n]).ToDictionary(n => n.Key, n => n.ToList());
                List<vinventory> ivs = new List<vinventory>();
                //按规则顺序依次取库存
                foreach (allocate_rule_detail rule in rules)
                {
                    if (!group.ContainsKey(rule))
                    {
                        continue;
                    }
                    List<vinventory> invs = group[rule];
                    //计算库存库存
                    List<vinventory> cadInvs = this.provide.AllocateInv(rule, invs, ref surplusQty);
                    ivs.AddRange(cadInvs);
                    // Stops as soon as the remaining quantity is exactly zero; the outer loop then
                    // stops too, and later lists are not added.
                    if (surplusQty == 0)
                    {
                        break;
                    }
                }
                result.Add(ivs);
                if (surplusQty == 0)
                {
                    break;
                }
            }
            return result;
        }


        /// <summary>
        /// Holder for one lot key's inventory and their summed available quantity.
        /// </summary>
        private class InvLotLimit
        {
            /// <summary>
            /// 库存清单
            /// </summary>
            public List<vinventory> Invs { get; set; }
            /// <summary>
            /// 可用数量
            /// </summary>
            public decimal AvailableQty { get; set; }
        }
    }
}
