/*
 * Maintains location convergence rule details and the two constraint sets a detail can reference,
 * one for shipping orders and one for customers. Create and edit build constraint rows from the
 * supplied lists, stamp them with a generated constraint id and store those ids on the rule
 * detail. The two delete methods remove rules or details together with their constraints and
 * return one result per input. Writes are bracketed by ProhibitCommit and ResetCommit and followed
 * by one Commit, done per item in the batch deletes so one failure does not stop the rest.
 */
using System;
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Constant;
using SCM.WMS7.DTO.Dao;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Filter;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class LocationConvergeRuleAppService : IAppService
    {
        private IWmsWorkContext unity;
        private UnitOfWork<scmwmsContext> unitOfWork;
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        public LocationConvergeRuleAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }

        public UnitOfWork<scmwmsContext> UnitOfWork => unitOfWork;

        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap => unitOfWorkWrap;
        public void CreateDetail(LocationConvergeRuleDetailEditDTO ruleDetail, List<ConstraintsDetailEditDTO> constraintDetailsOfShippingOrder, List<ConstraintsDetailEditDTO> constraintDetailsOfCustomer)
        {
            // The lock is keyed on the incoming ORDER_CONSTRAINT_ID with a single retry; that
            // field is overwritten further down, so the key is whatever the caller sent.
            using (FunctionStatusProxyService.QuantumLockManagerProxy quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<LocationConvergeRuleOperationDesc>(nameof(LocationConvergeRuleOperationDesc.LocationConvergeRuleAddDetail), ruleDetail.ORDER_CONSTRAINT_ID, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(unity));
                quantumLockManager.Lock();
                var ruleService = unity.Resolve<SCM.WMS7.Service.IService.ILocationConvergeRuleService>();
                var constraintService = unity.Resolve<SCM.WMS7.Service.IService.IConstraintService>();

                unitOfWorkWrap.ProhibitCommit();

                // The rule service is initialised with the parent rule before that rule's highest
                // line id is read.
                ruleService.Init(ruleDetail.LOC_CONVERGE_RULE_ID);
                // The highest line id seeds both constraint ids; if it is null, Convert.ToInt32
                // turns it into 0.
                var maxLineId = ruleService.GetMaxLineId(ruleDetail.LOC_CONVERGE_RULE_ID);
                //出库单与客户约束
                string orderConstraintId = null;
                // Both ids start null and stay null when their list is empty, so the created
                // detail then references no constraint of that kind.
                string customerConstraintId = null;
                constraintService.DeleteDetails(orderConstraintId);
                constraintService.DeleteDetails(customerConstraintId);
                // A null list throws here; an empty list skips generation and leaves the id null.
                if (constraintDetailsOfShippingOrder.Count > 0)
                {
                    // The order and customer ids for one line are requested with the same rule id
                    // and number but different prefixes.
                    orderConstraintId = constraintService.GenerateConstraintId("LCR-ORD", ruleDetail.LOC_CONVERGE_RULE_ID, Convert.ToInt32(maxLineId));
                    foreach (var item in constraintDetailsOfShippingOrder)
                    {
                        item.CONSTRAINT_ID = orderConstraintId;
                        // A blank table name defaults to SHIPPING_ORDER, so an item sent with ""
                        // gets SHIPPING_ORDER while a non-empty value is kept.
                        item.TABLE_NAME_SC = string.IsNullOrEmpty(item.TABLE_NAME_SC) ? "SHIPPING_ORDER" : item.TABLE_NAME_SC;
                    }
                    constraintService.CreateDetails(constraintDetailsOfShippingOrder);
                }
                if (constraintDetailsOfCustomer.Count > 0)
                {
                    // Same steps as the shipping-order branch, with the LCR-CUM prefix and
                    // CUSTOMER as the default table name.
                    customerConstraintId = constraintService.GenerateConstraintId("LCR-CUM", ruleDetail.LOC_CONVERGE_RULE_ID, Convert.ToInt32(maxLineId));
                    foreach (var item in constraintDetailsOfCustomer)
                    {
                        item.CONSTRAINT_ID = customerConstraintId;
                        item.TABLE_NAME_SC = string.IsNullOrEmpty(item.TABLE_NAME_SC) ? "CUSTOMER" : item.TABLE_NAME_SC;
                    }
                    constraintService.CreateDetails(constraintDetailsOfCustomer);
                }
                // The generated ids, or null, replace whatever the caller put in these fields
                // before the detail is created.
                ruleDetail.ORDER_CONSTRAINT_ID = orderConstraintId;
                ruleDetail.CUSTOMER_CONSTRAINT_ID = customerConstraintId;
                ruleService.CreateDetail(ruleDetail);

                // ResetCommit follows all writes for the line and comes before the one Commit that
                // saves them.
                unitOfWorkWrap.ResetCommit();
                this.Commit();
            }
        }

        /// <summary>
        /// Unlike CreateDetail, no lock is taken here. The stored detail is read by GUID so its old
        /// constraint sets can be deleted before new ones are written. New constraint ids use the
        /// detail's own LINE_ID rather than the rule's highest line id.
        /// </summary>
        public void EditDetail(LocationConvergeRuleDetailEditDTO ruleDetail, List<ConstraintsDetailEditDTO> constraintDetailsOfShippingOrder, List<ConstraintsDetailEditDTO> constraintDetailsOfCustomer)
        {
            var ruleService = unity.Resolve<SCM.WMS7.Service.IService.ILocationConvergeRuleService>();
            var constraintService = unity.Resolve<SCM.WMS7.Service.IService.IConstraintService>();

            unitOfWorkWrap.ProhibitCommit();

            string orderConstraintId = null;
            string customerConstraintId = null;
            location_converge_rule_detail ruleDetailModel = ruleService.GetDetail(ruleDetail.GUID);
            // The null-conditional checks let a GUID with no stored detail skip both deletes
            // instead of throwing.
            if (!string.IsNullOrEmpty(ruleDetailModel?.ORDER_CONSTRAINT_ID))
            {
                constraintService.DeleteDetails(ruleDetailModel?.ORDER_CONSTRAINT_ID);
            }
            if (!string.IsNullOrEmpty(ruleDetailModel?.CUSTOMER_CONSTRAINT_ID))
            {
                constraintService.DeleteDetails(ruleDetailModel?.CUSTOMER_CONSTRAINT_ID);
            }
            if (constraintDetailsOfShippingOrder.Count > 0)
            {
                // Using the line's own LINE_ID, for example 5, means an edited line asks for ids
                // built from 5 whatever other lines the rule has.
                orderConstraintId = constraintService.GenerateConstraintId("LCR-ORD", ruleDetail.LOC_CONVERGE_RULE_ID, Convert.ToInt32(ruleDetail.LINE_ID));
                foreach (var item in constraintDetailsOfShippingOrder)
                {
                    item.CONSTRAINT_ID = orderConstraintId;
                    item.TABLE_NAME_SC = string.IsNullOrEmpty(item.TABLE_NAME_SC) ? "SHIPPING_ORDER" : item.TABLE_NAME_SC;
                }
                constraintService.CreateDetails(constraintDetailsOfShippingOrder);
            }
            if (constraintDetailsOfCustomer.Count > 0)
            {
                customerConstraintId = constraintService.GenerateConstraintId("LCR-CUM", ruleDetail.LOC_CONVERGE_RULE_ID, Convert.ToInt32(ruleDetail.LINE_ID));
                foreach (var item in constraintDetailsOfCustomer)
                {
                    item.CONSTRAINT_ID = customerConstraintId;
                    item.TABLE_NAME_SC = string.IsNullOrEmpty(item.TABLE_NAME_SC) ? "CUSTOMER" : item.TABLE_NAME_SC;
                }
                constraintService.CreateDetails(constraintDetailsOfCustomer);
            }
            // An empty list clears the matching reference on the edited detail, since its old
            // constraints were already deleted above.
            ruleDetail.ORDER_CONSTRAINT_ID = orderConstraintId;
            ruleDetail.CUSTOMER_CONSTRAINT_ID = customerConstraintId;
            ruleService.EditDetail(ruleDetail);

            unitOfWorkWrap.ResetCommit();

            this.Commit();
        }

        /// <summary>
        /// Deletes each rule independently: a failure is reset, recorded and logged, and the loop
        /// moves on. Results are added in input order and carry no id, so callers match them to
        /// ruleIds by position. For ids [A, B] where B fails, the result is [Y, N with B's
        /// message].
        /// </summary>
        public List<SyncResult> DeleteAsPossible(List<string> ruleIds)
        {
            var ruleService = unity.Resolve<SCM.WMS7.Service.IService.ILocationConvergeRuleService>();
            var constraintService = unity.Resolve<SCM.WMS7.Service.IService.IConstraintService>();
            List<SyncResult> ret = new List<SyncResult>();
            foreach (var item in ruleIds)
            {
                try
                {
                    unitOfWorkWrap.ProhibitCommit();
                    // Details are read before they are deleted so their constraint ids are still
                    // at hand for the cleanup loop below.
                    var details = ruleService.GetDetails(item);
                    ruleService.DeleteDetails(item);
                    ruleService.Delete(item);
                    foreach (var detail in details)
                    {
                        if (!string.IsNullOrEmpty(detail.ORDER_CONSTRAINT_ID))
                        {
                            constraintService.DeleteDetails(detail.ORDER_CONSTRAINT_ID);
                        }
                        if (!string.IsNullOrEmpty(detail.CUSTOMER_CONSTRAINT_ID))
                        {
                            constraintService.DeleteDetails(detail.CUSTOMER_CONSTRAINT_ID);
                        }
                    }
                    unitOfWorkWrap.ResetCommit();
                    // Commit runs once per rule, so rules processed before a failing one stay
                    // saved.
                    this.Commit();
                    ret.Add(new SyncResult
                    {
                        IS_OK = "Y"
                    });
                }
                catch (Exception ex)
                {
                    // The exception is swallowed after being recorded and logged at info level as
                    // JSON, so one bad id never aborts the batch.
                    unitOfWorkWrap.Reset();
                    ret.Add(new SyncResult
                    {
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                    LogEx.LogInfo($"{nameof(LocationConvergeRuleAppService)}.{nameof(DeleteAsPossible)}:{ex.JsonSerializer(false)}");
                }
            }
            return ret;
        }

        /// <summary>
        /// Follows the same per-item pattern as DeleteAsPossible, but for single details addressed
        /// by GUID. Each detail is deleted, then the constraint sets it referenced, and each GUID
        /// gets one Y or N result in input order.
        /// </summary>
        public List<SyncResult> DeleteDetailsAsPossible(List<string> guidIds)
        {
            var ruleService = unity.Resolve<SCM.WMS7.Service.IService.ILocationConvergeRuleService>();
            var constraintService = unity.Resolve<SCM.WMS7.Service.IService.IConstraintService>();
            List<SyncResult> ret = new List<SyncResult>();
            foreach (var item in guidIds)
            {
                try
                {
                    unitOfWorkWrap.ProhibitCommit();
                    // The detail is fetched before deletion to keep its constraint ids. If
                    // GetDetail returns null, reading model.ORDER_CONSTRAINT_ID throws and the
                    // catch records N for that GUID.
                    var model = ruleService.GetDetail(item);
                    ruleService.DeleteDetail(item);
                    if (!string.IsNullOrEmpty(model.ORDER_CONSTRAINT_ID))
                    {
                        constraintService.DeleteDetails(model.ORDER_CONSTRAINT_ID);
                    }
                    if (!string.IsNullOrEmpty(model.CUSTOMER_CONSTRAINT_ID))
                    {
                        constraintService.DeleteDetails(model.CUSTOMER_CONSTRAINT_ID);
                    }
                    unitOfWorkWrap.ResetCommit();
                    this.Commit();
                    ret.Add(new SyncResult
                    {
                        IS_OK = "Y"
                    });
                }
                catch (Exception ex)
                {
                    unitOfWorkWrap.Reset();
                    ret.Add(new SyncResult
                    {
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                    LogEx.LogInfo($"{nameof(LocationConvergeRuleAppService)}.{nameof(DeleteDetailsAsPossible)}:{ex.JsonSerializer(false)}");
                }
            }
            return ret;
        }
    }
}
