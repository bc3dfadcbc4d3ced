/*
 * Limits the allocatable stock to rows from a small number of distinct lots when the shipping
 * customer sets a lot limit field. Rows are grouped by that field in first-seen order, and each
 * lot's available quantity is summed. A quantity-kind calculator then picks which lots to keep
 * against the allocatable quantity. Filtering is skipped without a customer, a limit field or a
 * positive kind count. A count above 2 raises a business error.
 */
using Quantum;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Web;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.QtyKindLimit;
using SCM.WMS7.Service.Inv.FilterStrategy;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;
using System;
using System.Collections.Generic;
using System.Linq;


namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.FilterComponent.Strategy
{
    public class LotKindQtyLimitStrategy : FilterStrategyChain
    {
        private CacheShippingOrderRelatedData relatedData;
        private CacheParterData parterData;
        private IQtyKindLimitFactory kindLimitFactory;
        private AllocateInfo allocateInfo;

        /// <summary>
        /// Resolved once and cached. The allocate info's count wins; otherwise the customer's
        /// SHIPPING_LOT_KINDS_QTY is used when positive, and otherwise the count is 0.
        /// </summary>
        private int? lotKindQty;
        private int LotKindQty
        {
            get
            {
                if (!lotKindQty.HasValue)
                {
                    if (allocateInfo.LotKindsQty.HasValue)
                    {
                        lotKindQty = allocateInfo.LotKindsQty.Value;
                    }
                    else if (Customer.SHIPPING_LOT_KINDS_QTY.GetValueOrDefault() > 0)
                    {
                        lotKindQty = Convert.ToInt32(Customer.SHIPPING_LOT_KINDS_QTY.Value);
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
        /// Looked up again on every access through the order's partner. It is null when there is no
        /// partner or the partner has no CUSTOMER_ID.
        /// </summary>
        private customer Customer
        {
            get
            {
                shipping_trade_partner parter = relatedData.GetParter();
                if (string.IsNullOrEmpty(parter?.CUSTOMER_ID))
                {
                    return null;
                }

                return parterData.GetCustomer(parter.CUSTOMER_ID);
            }
        }

        public LotKindQtyLimitStrategy(IQtyKindLimitFactory kindLimitFactory, AllocateInfo allocateInfo,
            CacheShippingOrderRelatedData relatedData, CacheParterData parterData)
        {
            this.kindLimitFactory = kindLimitFactory;
            this.allocateInfo = allocateInfo;
            this.relatedData = relatedData;
            this.parterData = parterData;
        }

        protected override List<vinventory> ProcessFilter(List<vinventory> invs)
        {
            if (!IsLimit())
            {
                return invs;
            }

            CheckLotKindsQty();
            return CalcKindLimit(invs);
        }

        private bool IsLimit()
        {
            // The customer is checked before LotKindQty, so the count is never resolved from a
            // missing customer.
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

        /// <summary>
        /// 限制批次数大于2时，不支持兼容
        /// </summary>
        private void CheckLotKindsQty()
        {
            // Reached only after IsLimit passes, so the count is 1 or 2 here.
            if (LotKindQty > 2)
            {
                throw new BusinessException(C.R("InvFunction_00010"));
            }
        }

        /// <summary>
        /// Example: rows A (lot1, 5), B (lot2, 3) and C (lot1, 2) give lots [lot1, lot2] with
        /// quantities [7, 3]. A missing AVAILABLE_QTY counts as 0.
        /// </summary>
        private List<vinventory> CalcKindLimit(List<vinventory> vinventory)
        {
            List<vinventory> newInvs = new List<vinventory>();
            List<string> lotSeq = new List<string>();
            var lotInvs = new Dictionary<string, InvLotLimit>();
            foreach (var inv in vinventory)
            {
                var key = inv.GenerateUniqueKey(Customer.SHIPPING_LOT_LIMIT_FIELD);
                if (!lotInvs.ContainsKey(key))
                {
                    lotSeq.Add(key);
                    lotInvs.Add(key, new InvLotLimit { Invs = new List<vinventory>() });
                }

                InvLotLimit lotLimit = lotInvs[key];
                lotLimit.Invs.Add(inv);
                lotLimit.AvailableQty += inv.AVAILABLE_QTY.GetValueOrDefault();
            }

            var qtyKindLimit = kindLimitFactory.Create(LotKindQty);
            var limitNeedQtys = lotSeq.Select(n => lotInvs[n].AvailableQty).ToArray();
            // Returns positions in the lot order, not the lot keys.
            var lotLimitIndex = qtyKindLimit.Calc(limitNeedQtys, allocateInfo.CanAllocateQty);
            // With one lot, its rows come back in their input order within that lot. With several
            // lots, or none, rows are kept in the overall input order, so no lots gives an empty
            // list. Example: lots 0 and 1 give A, B, C.
            if (lotLimitIndex.Count == 1) {
                var lostLimit = lotSeq[lotLimitIndex.Get(0)];
                newInvs.AddRange(lotInvs[lostLimit].Invs);
            } else {
                var lostLimits = lotLimitIndex.Select(n => lotSeq.Get(n)).ToList();
                var lotLimitInvs = lostLimits.SelectMany(n => lotInvs[n].Invs).ToHashSet();
                newInvs.AddRange(vinventory.Where(n => lotLimitInvs.Contains(n)));
            }

            return newInvs;
        }

        /// <summary>
        /// Holds one lot's rows together with their summed available quantity.
        /// </summary>
        private class InvLotLimit
        {
            public List<vinventory> Invs { get; set; }

            public decimal AvailableQty { get; set; }
        }
    }
}
