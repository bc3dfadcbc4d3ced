/*
 * Rejects received lines whose produce date is too far behind the owner's newest stock of the same
 * SKU. Check runs only when several conditions all hold: the rule exists and enables expire-date
 * float days, the SKU rule has a positive INVENTORY_CHECK_DAYS, and the rule's
 * APPROACHING_EXPIRE_SC is set and equals PromptOptions. It then passes each line of Data to
 * InternalCheck, which queries stock and throws on the first line that falls too far behind.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.REntity;
using SCM.WMS7.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inbound;
using System;

namespace SCM.WMS7.Service.Common.ReceivingStrategy
{
    public partial class ReceivingStrategyFloatDays : ReceivingStrategyValidation
    {
        private InboundFunction _inboundfunction;
        private CrudRepositoryBase crudRepository;

        public ReceivingStrategyFloatDays(IWmsWorkContext unity) : base(unity)
        {
            _inboundfunction = unity.Resolve<InboundFunction>();
            crudRepository = unity.Resolve<CrudRepositoryBase>();
        }
        /// <summary>
        /// An optional extra filter on the stock query. When it is null, every stocked lot of the
        /// owner and SKU is considered.
        /// </summary>
        protected QueryModel invFilter;

        /// <summary>
        /// This is overwritten for each line checked, so after Check it holds the stock found for
        /// the last line that reached the query, or null.
        /// </summary>
        protected vinventory_std maxProuctDateInventory;

        public override DTO.Enum.ReceivingStrategy Strategy
        {
            get
            {
                return DTO.Enum.ReceivingStrategy.ExpireDateFloatDays;
            }
        }
        /// <summary>
        /// The float-days check of one received line: the owner's stock of the SKU with the newest produce date (within invFilter when
        /// a subclass narrows it) is kept in maxProuctDateInventory; a line produced more than the SKU rule's INVENTORY_CHECK_DAYS
        /// before that date fails with IN000003 (the code the shelf-life check reports) and the stock's produce and expire dates.
        /// </summary>
        protected void InternalCheck(receipt_detail_history item)
        {
            // A line without a produce date cannot be compared and passes.
            if (!item.PRODUCE_DATE.HasValue)
            {
                return;
            }
            // Only stock with a positive quantity and a known produce date takes part in the
            // comparison.
            var query = crudRepository.GetQueryableByQuery<vinventory_std>(n => n.OWNER_ID == item.OWNER_ID && n.SKU_ID == item.SKU_ID && n.INV_QTY > 0 && n.PRODUCE_DATE != null, false);
            if (invFilter != null)
            {
                query = query.Where(invFilter);
            }
            // Ordering by produce date descending and taking the first row picks the
            // newest-produced stock.
            maxProuctDateInventory = System.Linq.Queryable.FirstOrDefault(System.Linq.Queryable.OrderByDescending(query, n => n.PRODUCE_DATE));
            if (maxProuctDateInventory == null)
            {
                // With no qualifying stock there is nothing to compare against, so the line
                // passes.
                return;
            }
            var days = (double)SkuRule.INVENTORY_CHECK_DAYS.GetValueOrDefault();
            // Example: the newest stock was produced 2024-05-20 and the check days are 30, so the
            // limit is 2024-04-20. A line produced 2024-04-19 fails, while one produced 2024-04-20
            // passes. Only dates are compared; times are ignored.
            if (item.PRODUCE_DATE.Value.Date < maxProuctDateInventory.PRODUCE_DATE.Value.Date.AddDays(-days))
            {
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("ReceivingStrategy_000008"),
                    maxProuctDateInventory.PRODUCE_DATE.GetValueOrDefault().ToDate("-"), maxProuctDateInventory.EXPIRE_DATE.GetValueOrDefault().ToDate("-")), "IN000003");
            }
        }

        protected virtual string GetValidationType()
        {
            return this.Strategy.ToString();
        }
        public override void Check()
        {
            // A null INVENTORY_CHECK_DAYS makes the comparison false, so the check is skipped.
            if (this.Rule != null && this.Rule.IS_EXPIRE_DATE_FLOAT_DAYS == "Y" && (SkuRule.INVENTORY_CHECK_DAYS > 0M))
            {
                if (string.IsNullOrEmpty(this.Rule.APPROACHING_EXPIRE_SC))
                {
                    return;
                }

                if (this.Rule.APPROACHING_EXPIRE_SC == this.PromptOptions)
                {
                    foreach (var item in Data)
                    {
                        this.InternalCheck(item);
                    }
                }
            }
        }
    }
}
