/*
 * Prepares a shipping order for BOM allocation by deciding whether the order uses BOM allocation,
 * matching it to a line of a BOM validation rule and, on that first match, copying component
 * quantities onto its order lines. Services are resolved lazily from the work context. Init must
 * run before IsAllowThread or Process, because it sets the order id, registers the order with the
 * related-data cache that Match builds its DTO from, and clears the cached flag and rule detail.
 * Process stores the chosen rule line in RuleDetail and commits only when the order had no rule
 * GUID yet.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using Quantum.Framework;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.Outbound.OrderPreProcessor
{
    public partial class BomAllocateProcessor : IOrderPreProcessor
    {
        public BomAllocateProcessor(IWmsWorkContext iocContext)
        {
            this.iocContext = iocContext;
        }

        private string orderId;
        private CrudRepositoryBase repo;
        /// <summary>
        /// Resolved on first use; SetIWmsWorkContext clears it so the next use resolves from the
        /// new context.
        /// </summary>
        private CrudRepositoryBase Repo => repo ??= iocContext.Resolve<CrudRepositoryBase>();
        private IWmsWorkContext iocContext;
        /// <summary>
        /// Null means not computed for the current order yet.
        /// </summary>
        private bool? isBomAllocate;
        private UnitOfWork<scmwmsContext> unitOfWork;
        private UnitOfWork<scmwmsContext> UnitOfWork => unitOfWork ??= iocContext.Resolve<UnitOfWork<scmwmsContext>>();
        private IConstraintService constraintService;
        private IConstraintService ConstraintService => constraintService ??= iocContext.Resolve<IConstraintService>();
        private bom_validation_rule_detail ruleDetail;
        private CacheShippingOrderRelatedData relatedData;
        private CacheShippingOrderRelatedData RelatedData => relatedData ??= iocContext.Resolve<CacheShippingOrderRelatedData>();

        /// <summary>
        /// True when the order is not a BOM-allocated order: an order with BOM_ID and a rule GUID
        /// makes IsBomAllocate true, so this returns false.
        /// </summary>
        public bool IsAllowThread
        {
            get
            {
                // Computed once and cached. Init clears the flag, so after Init this
                // getter queries again.
                if (!isBomAllocate.HasValue)
                {
                    isBomAllocate = IsBomAllocate(this.orderId);
                }

                return !isBomAllocate.Value;
            }
        }

        public bom_validation_rule_detail RuleDetail => ruleDetail;

        public void SetIWmsWorkContext(IWmsWorkContext iocContext)
        {
            this.iocContext = iocContext;
            // Only the repository is cleared; the unit of work, constraint service and
            // related-data cache already resolved stay bound to the earlier context.
            this.repo = null;
        }

        public void Init(string orderId)
        {
            this.orderId = orderId;
            // Registering here lets Match call RelatedData.BuildOrderDTO for this order.
            RelatedData.Register(orderId);
            Reset();
        }

        private void Reset()
        {
            isBomAllocate = null;
            ruleDetail = null;
        }

        public void Process()
        {
            var result = MatchOrder(orderId);
            ruleDetail = result.ruleDetail;
            // result.match is whether the order already carried a rule GUID, so quantities are set
            // only when the rule came from the owner, even if no rule line matched.
            if (!result.match && !string.IsNullOrEmpty(result.bomId))
            {
                SetOrderDetailBomQty(result.bomId);
                UnitOfWork.Commit();
            }
        }

        /// <summary>
        /// A missing order or one without BOM_ID is not BOM-allocated; otherwise its own rule GUID
        /// or the owner's rule id makes it so.
        /// </summary>
        private bool IsBomAllocate(string orderId)
        {
            var order = Repo.GetByID<shipping_order>(orderId);

            if (order == null || string.IsNullOrEmpty(order.BOM_ID))
            {
                return false;
            }
            if (!string.IsNullOrEmpty(order.BOM_VALIDATION_RULE_GUID))
            {
                return true;
            }

            var owner = Repo.GetByID<owner>(order.OWNER_ID);
            return !string.IsNullOrEmpty(owner?.BOM_VALIDATION_RULE_ID);
        }

        private (bool match, string bomId, bom_validation_rule_detail ruleDetail) MatchOrder(string orderId)
        {
            var order = Repo.GetByID<shipping_order>(orderId);
            var hasGuid = false;
            if (order == null || string.IsNullOrEmpty(order.BOM_ID))
            {
                return ( false, null, null );
            }
            hasGuid = !string.IsNullOrEmpty(order.BOM_VALIDATION_RULE_GUID);
            if (!hasGuid)
            {
                var owner = Repo.GetByID<owner>(order.OWNER_ID);
                string ruleId = owner?.BOM_VALIDATION_RULE_ID;
                if (string.IsNullOrEmpty(ruleId))
                {
                    return ( false, null, null );
                }
                ruleDetail = MatchRuleDetail(order, ruleId);
                // If no line matches, the GUID is set to null and the returned rule detail is
                // null.
                order.BOM_VALIDATION_RULE_GUID = ruleDetail?.GUID;
            }
            // When the order already had a GUID, the ruleDetail field (null after Init) is empty,
            // so the line is loaded by that GUID.
            return ( hasGuid,order.BOM_ID,
                ruleDetail ?? GetRuleDetail(order));
        }

        /// <summary>
        /// The first line (by LINE_ID) of the owner's BOM validation rule whose order conditions the order meets (Match).
        /// </summary>
        private bom_validation_rule_detail MatchRuleDetail(shipping_order order, string ruleId)
        {
            // Lines are sorted by LINE_ID, so the lowest-numbered matching line wins.
            return Repo.GetByQuery<bom_validation_rule_detail>(n => n.BOM_VALIDATION_RULE_ID == ruleId)
                .OrderBy(n => n.LINE_ID)
                .FirstOrDefault(Match);
        }

        private bom_validation_rule_detail GetRuleDetail(shipping_order order)
        {
            if (string.IsNullOrEmpty(order.BOM_VALIDATION_RULE_GUID))
            {
                return null;
            }
            return Repo.GetByID<bom_validation_rule_detail>(order.BOM_VALIDATION_RULE_GUID);
        }

        private bool Match(bom_validation_rule_detail detail)
        {
            var condition = this.GetQueryModel(detail);
            // Wrapping the one order DTO in a list lets the query model be applied with Where, and
            // Any reports whether that order meets it.
            return new List<ShippingOrderEditDTO>{ RelatedData.BuildOrderDTO() }.AsQueryable()
             .Where(condition).Any();
        }

        private QueryModel GetQueryModel(bom_validation_rule_detail detail)
        {
            var condition = new QueryModel();

            if (!string.IsNullOrEmpty(detail.ORDER_CONSTRAINT_ID))
            {
                // The constraint's details are turned into search items and appended to the
                // conditions.
                condition.Items.AddRange(ConstraintService.GetDetailsById(detail.ORDER_CONSTRAINT_ID)
                    .ToRuleSetValue(false)
                    .SelectMany(n => n.AdjustSpecailOp())
                    .ToSearchQuery().Items);
            }
            if (!string.IsNullOrEmpty(detail.ORDER_TYPE))
            {
                // ORDER_TYPE "A,B" becomes ["A","B"]; values are not trimmed, so "A, B" yields "
                // B".
                condition.Items.Add(new ConditionItem
                {
                    Field = "ORDER_TYPE_SC",
                    Method = QueryMethod.Contains,
                    Value = detail.ORDER_TYPE.Split(',')
                });
            }
            return condition;
        }

        private void SetOrderDetailBomQty(string bomId)
        {
            // Only components flagged IS_CHECK_COMPLETE_SET "Y" get their quantities copied.
            var bomDetails = Repo.GetByQuery<bom_detail>(
                n=>n.BOM_ID==bomId 
                && n.IS_CHECK_COMPLETE_SET=="Y");
            if (bomDetails.Count==0)
            {
                return;
            }
            List<string> skuIds = bomDetails.Select(n=>n.COMPONENT_SKU_ID).Distinct().ToList();

            // Uses the orderId set by Init.
            var orderDetails = Repo.GetByQuery<shipping_order_detail>(
                 n=>n.SHIPPING_ORDER_ID == orderId 
                 &&skuIds.Contains(n.SKU_ID));
            if(orderDetails.Count ==0)
            {
                return;
            }
            foreach (var orderDetail in orderDetails)
            {
                // Always found, since the SKU came from skuIds; when several BOM lines share a
                // component SKU, the first one's BOM_QTY is used.
                bom_detail bomDetail = bomDetails.FirstOrDefault(n => n.COMPONENT_SKU_ID == orderDetail.SKU_ID);
                orderDetail.BOM_QTY = bomDetail.BOM_QTY;
            }
        }
    }
}
