/*
 * Creates, edits and deletes BOM validation rules and their details through
 * IBomValidationRuleService, and each change ends with one AppServiceCommon.Commit. Creating or
 * editing a detail takes a warehouse-scoped lock on the rule id and rebuilds the detail's order
 * constraint. Any old constraint is deleted first. When constraint rows are supplied, a new id is
 * generated and its details are written before the detail is saved with that id. The batch deletes
 * give each id its own commit, so one failure neither stops the rest nor undoes the earlier ones.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using System;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.JsonEx;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class BomValidationRuleAppService : AppServiceBase
    {
        /// <summary>
        /// Resolved once in the constructor and shared by all methods of this instance.
        /// </summary>
        IBomValidationRuleService service;
        public BomValidationRuleAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
               : base(unity, unitOfWork, unitOfWorkWrap)
        {
            service = Unity.Resolve<IBomValidationRuleService>();
        }

        public string Create(BomValidationRuleEditDTO rule)
        {
            UnitOfWorkWrap.ProhibitCommit();
            string id = service.Create(rule);
            AppServiceCommon.Commit(this);
            return id;
        }

        public void Edit(BomValidationRuleEditDTO rule)
        {
            UnitOfWorkWrap.ProhibitCommit();
            service.Edit(rule);
            AppServiceCommon.Commit(this);
        }

        /// <summary>
        /// Returns exactly one result per id, in the same order; results carry no id, so callers
        /// must match them by position. A null list throws at the foreach.
        /// </summary>
        public List<SyncResult> DeleteAsPossible(List<string> ids)
        {
            List<SyncResult> results = new List<SyncResult>();
            foreach (var item in ids)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    // Details are deleted before the rule row itself.
                    service.DeleteDetails(item);
                    service.Delete(item);
                    UnitOfWorkWrap.ResetCommit();
                    AppServiceCommon.Commit(this);
                    results.Add(new SyncResult { IS_OK = "Y"});
                }
                catch (Exception ex)
                {
                    // Reset runs before the loop moves on to the next id, and the error is both
                    // returned and logged as JSON.
                    UnitOfWorkWrap.Reset();
                    results.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message });
                    LogEx.LogInfo($"BomValidationRuleAppService.DeleteAsPossible:{JsonConvert.JsonSerializer(ex)}");
                }
            }
            return results;
        }

        /// <summary>
        /// Uses the same per-id pattern as DeleteAsPossible, applied to individual details
        /// identified by guid.
        /// </summary>
        public List<SyncResult> DeleteDetailsAsPossible(List<string> guidIds)
        {
            List<SyncResult> results = new List<SyncResult>();
            foreach (var item in guidIds)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    service.GetDetail(item);
                    service.DeleteDetail(item);
                    UnitOfWorkWrap.ResetCommit();
                    AppServiceCommon.Commit(this);
                    results.Add(new SyncResult { IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    UnitOfWorkWrap.Reset();
                    results.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message });
                    LogEx.LogInfo($"BomValidationRuleAppService.DeleteDetailsAsPossible:{JsonConvert.JsonSerializer(ex)}");
                }
            }
            return results;
        }

        public string CreateDetail(BomValidationRuleDetailEditDTO rule)
        {
            // The lock is keyed on the function name and the parent rule id, and it is scoped to
            // the current warehouse.
            using (FunctionStatusProxyService.QuantumLockManagerProxy manager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("CreateBomValidationRuleDetail", rule.BOM_VALIDATION_RULE_ID))
            {
                manager.SetWhId(CommonMethod.GetWhGid(Unity));
                manager.Lock();
                ConstraintService contraintService = Unity.Resolve<ConstraintService>();
                UnitOfWorkWrap.ProhibitCommit();
                // Init with the rule id comes before GenerateDetailMaxLineId, which supplies the
                // line part of the constraint id.
                service.Init(rule.BOM_VALIDATION_RULE_ID);
                if (!StringHelper.IsEmpty(rule.OrderConstraintDetails))
                {
                    // The id is built from the prefix "CIR", the rule id and that line id. It is
                    // stored on rule before CreateDetail, so the new detail is saved with the
                    // link.
                    var constraintId = contraintService.GenerateConstraintId("CIR", rule.BOM_VALIDATION_RULE_ID, service.GenerateDetailMaxLineId());
                    CreateContraint(constraintId, rule.OrderConstraintDetails);
                    rule.ORDER_CONSTRAINT_ID = constraintId;
                }
                string id=service.CreateDetail(rule);
                AppServiceCommon.Commit(this);
                return id;
            }
        }

        public void EditDetail(BomValidationRuleDetailEditDTO rule)
        {
            using (FunctionStatusProxyService.QuantumLockManagerProxy manager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("EditBomValidationRuleDetail", rule.BOM_VALIDATION_RULE_ID))
            {
                manager.SetWhId(CommonMethod.GetWhGid(Unity));
                manager.Lock();
                ConstraintService contraintService = Unity.Resolve<ConstraintService>();
                UnitOfWorkWrap.ProhibitCommit();
                // The old constraint is removed and the link cleared first, so an edit with no
                // constraint rows leaves the detail with no constraint.
                if (!string.IsNullOrEmpty(rule.ORDER_CONSTRAINT_ID))
                {
                    DeleteConstraints(new List<string> { rule.ORDER_CONSTRAINT_ID });
                    rule.ORDER_CONSTRAINT_ID = null;
                }
                if (!StringHelper.IsEmpty(rule.OrderConstraintDetails))
                {
                    // Uses the detail's own LINE_ID as the line part of the id.
                    var constraintId = contraintService.GenerateConstraintId("CIR", rule.BOM_VALIDATION_RULE_ID, rule.LINE_ID);
                    CreateContraint(constraintId, rule.OrderConstraintDetails);
                    rule.ORDER_CONSTRAINT_ID = constraintId;
                }
                service.EditDetail(rule);
                AppServiceCommon.Commit(this);
            }
        }

        /// <summary>
        /// Removes each constraint and then its details; it returns at once when
        /// StringHelper.IsEmpty reports the list empty.
        /// </summary>
        private void DeleteConstraints(List<string> constraintIds)
        {
            if (StringHelper.IsEmpty(constraintIds))
            {
                return;
            }
            ConstraintService contraintService = Unity.Resolve<ConstraintService>();
            constraintIds.ForEach(f =>
            {
                contraintService.Delete(f);
                contraintService.DeleteDetails(f);
            });
        }

        /// <summary>
        /// Writes constraint details under constraintId. Each DTO in the caller's list gets
        /// CONSTRAINT_ID set in place. GenerateProcessData then turns the list into
        /// constraints_detail entities for CreateDetails. An empty list, as judged by
        /// StringHelper.IsEmpty, skips all of it.
        /// </summary>
        private void CreateContraint(string constraintId, List<ConstraintsDetailEditDTO> constraintsDetails)
        {
            if (StringHelper.IsEmpty(constraintsDetails))
            {
                return;
            }
            constraintsDetails.ForEach(f =>
            {
                f.CONSTRAINT_ID = constraintId;
            });
            ConstraintService constraintService = Unity.Resolve<ConstraintService>();
            List<constraints_detail> constraintsDetailList = constraintService.GenerateProcessData(constraintsDetails);
            constraintService.CreateDetails(constraintsDetailList);
        }
    }
}
