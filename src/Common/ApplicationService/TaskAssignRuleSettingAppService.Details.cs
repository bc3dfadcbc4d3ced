/*
 * Creates, edits and deletes task-assignment rule details, each linked to up to three constraint
 * sets: shipping order, location and SKU. Create and edit both go through GenerateRuleDetail. It
 * removes a stored detail's old constraint rows, writes the new ones and puts their ids on the DTO
 * before the rule service saves the detail. Commits are held with ProhibitCommit until every write
 * is queued, then ResetCommit and Commit run. The batch deletes commit each id on its own and
 * return one Y/N SyncResult per id, calling UnitOfWorkWrap.Reset when an id fails.
 */
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.UDF;
using System;
using System.Collections.Generic;
using System.Transactions;
using Convert = System.Convert;
using static SCM.WMS7.Model.Models.shipping_order;
using Quantum.Framework.Infrastructure.Configuration;
using CommonMethod = SCM.WMS7.DTO.Common.CommonMethod;
using Other = SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.JsonEx;
using static FunctionStatusProxyService.QuantumLockManagerProxy;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// Resolves its domain services from the work context on every call rather than holding them in
    /// fields.
    /// </summary>
    public class TaskAssignRuleSettingAppService : IAppService
    {
        private IWmsWorkContext unity;
        private UnitOfWork<Model.Models.scmwmsContext> unitOfWork;
        private UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap;


        public TaskAssignRuleSettingAppService(IWmsWorkContext unity,
                                               UnitOfWork<Model.Models.scmwmsContext> unitOfWork,
                                               UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }

        public UnitOfWork<Model.Models.scmwmsContext> UnitOfWork => unitOfWork;
        public UnitOfWorkWrap<Model.Models.scmwmsContext> UnitOfWorkWrap => unitOfWorkWrap;

        /// <summary>
        /// Set only by CreateDetail, from the rule service's Detail after the commit; null until
        /// then.
        /// </summary>
        public Model.Models.task_assign_rule_set_detail detail;

        public Model.Models.task_assign_rule_set_detail Detail { get => detail; }

        /// <summary>
        /// Runs under a lock on the rule id, so concurrent creates on one rule cannot compute the
        /// same LINE_ID in GenerateRuleDetail.
        /// </summary>
        public void CreateDetail(TaskAssignRuleSetDetailEditDTO ruleDetail, List<ConstraintsDetailEditDTO> constraintDetailsOfShippingOrder, List<ConstraintsDetailEditDTO> constraintDetailsOfLoc, List<ConstraintsDetailEditDTO> constraintDetailsOfSku)
        {
            // The using declaration releases the lock when the method returns or throws, after the
            // commit.
            using var quantumlock = GetQuantumLockManager<LocationConvergeRuleOperationDesc>("TaskAssignRuleSettingAddDetail", ruleDetail.TASK_ASSIGN_RULE_ID);
            quantumlock.SetWhId(CommonMethod.GetWhGid(unity));
            quantumlock.Lock();
            var service = unity.Resolve<ITaskAssignRuleSettingService>();
            // Blocks commits so the constraint writes in GenerateRuleDetail and the detail write
            // are not persisted separately.
            UnitOfWorkWrap.ProhibitCommit();

            // The DTO comes back with LINE_ID filled for a new detail and with all three
            // constraint ids set, or null where a list was empty.
            ruleDetail = GenerateRuleDetail(ruleDetail, constraintDetailsOfShippingOrder, constraintDetailsOfLoc, constraintDetailsOfSku);
            service.CreateDetail(ruleDetail);
            UnitOfWorkWrap.ResetCommit();
            this.Commit();
            // Read after the commit so the stored entity, not the DTO, is exposed.
            detail = service.Detail;
        }

        /// <summary>
        /// Shared by CreateDetail and EditDetail; it queues constraint writes but does not commit.
        /// The caller must have called ProhibitCommit and must save the returned DTO itself.
        /// </summary>
        public TaskAssignRuleSetDetailEditDTO GenerateRuleDetail(TaskAssignRuleSetDetailEditDTO ruleDetail, List<ConstraintsDetailEditDTO> constraintDetailsOfShippingOrder, List<ConstraintsDetailEditDTO> constraintDetailsOfLoc, List<ConstraintsDetailEditDTO> constraintDetailsOfSku)
        {
            var service = unity.Resolve<ITaskAssignRuleSettingService>();
            var constraintService = unity.Resolve<IConstraintService>();
            string orderConstraintId = null;
            string locConstraintId = null;
            string skuConstraintId = null;
            // A GUID not found in the database means a new detail. An existing detail keeps the
            // LINE_ID sent in the DTO.
            var detailFromDb = service.GetDetail(ruleDetail.GUID);
            if (detailFromDb == null)
            {
                ruleDetail.LINE_ID = service.GetMaxLineId(ruleDetail.TASK_ASSIGN_RULE_ID);
            }
            // Only the old constraint detail rows are deleted; the new ones are written from
            // scratch below, so every edit replaces the whole set.
            if (!string.IsNullOrEmpty(detailFromDb?.ORDER_CONSTRAINT_ID))
            {
                constraintService.DeleteDetails(detailFromDb?.ORDER_CONSTRAINT_ID);
            }
            if (!string.IsNullOrEmpty(detailFromDb?.LOC_CONSTRAINT_ID))
            {
                constraintService.DeleteDetails(detailFromDb?.LOC_CONSTRAINT_ID);
            }
            if (!string.IsNullOrEmpty(detailFromDb?.SKU_CONSTRAINT_ID))
            {
                constraintService.DeleteDetails(detailFromDb?.SKU_CONSTRAINT_ID);
            }
            // An empty list leaves orderConstraintId null, so the saved detail has no
            // shipping-order constraint. A null list throws here.
            if (constraintDetailsOfShippingOrder.Count > 0)
            {
                // The id is built from a per-kind prefix, the rule id and the line id. For a new
                // detail the LINE_ID must be set above first, or Convert.ToInt32 would see the
                // caller's value.
                orderConstraintId = constraintService.GenerateConstraintId("TARS-ORD", ruleDetail.TASK_ASSIGN_RULE_ID, Convert.ToInt32(ruleDetail.LINE_ID));
                // These entity types are the tables GetDBTableName may resolve a TABLE_FIELD to
                // for shipping-order constraints.
                var shippingOrderTableNames = new Type[] { typeof(Model.Models.shipping_order), typeof(Model.Models.shipping_trade_partner), typeof(Model.Models.shipping_transport), typeof(Model.Models.shipping_udf) };
                foreach (var constraintDetail in constraintDetailsOfShippingOrder)
                {
                    constraintDetail.CONSTRAINT_ID = orderConstraintId;
                    constraintDetail.TABLE_NAME_SC = CommonMethod.GetDBTableName(constraintDetail.TABLE_FIELD, shippingOrderTableNames);
                }
                constraintService.CreateDetails(constraintDetailsOfShippingOrder);
            }
            if (constraintDetailsOfLoc.Count > 0)
            {
                locConstraintId = constraintService.GenerateConstraintId("TARS-LOC", ruleDetail.TASK_ASSIGN_RULE_ID, Convert.ToInt32(ruleDetail.LINE_ID));
                foreach (var constraintDetail in constraintDetailsOfLoc)
                {
                    constraintDetail.CONSTRAINT_ID = locConstraintId;
                    // Location rows keep any table name the caller gave and default to "LOCATION"
                    // only when it is null or empty.
                    constraintDetail.TABLE_NAME_SC = string.IsNullOrEmpty(constraintDetail.TABLE_NAME_SC) ? "LOCATION" : constraintDetail.TABLE_NAME_SC;
                }
                constraintService.CreateDetails(constraintDetailsOfLoc);
            }
            if (constraintDetailsOfSku.Count > 0)
            {
                skuConstraintId = constraintService.GenerateConstraintId("TARS-SKU", ruleDetail.TASK_ASSIGN_RULE_ID, Convert.ToInt32(ruleDetail.LINE_ID));
                // SKU fields are resolved against the SKU entity and its udf, rule, alias and
                // barcode tables.
                var skuTableNames = new Type[] { typeof(Model.Models.sku), typeof(Model.Models.sku_udf), typeof(Model.Models.sku_rule), typeof(Model.Models.sku_alias), typeof(Model.Models.sku_barcode) };
                foreach (var constraintDetail in constraintDetailsOfSku)
                {
                    constraintDetail.CONSTRAINT_ID = skuConstraintId;
                    constraintDetail.TABLE_NAME_SC = CommonMethod.GetDBTableName(constraintDetail.TABLE_FIELD, skuTableNames);
                }
                constraintService.CreateDetails(constraintDetailsOfSku);
            }

            // Assigned unconditionally, so an edit that sends an empty list clears the id the
            // detail had before.
            ruleDetail.ORDER_CONSTRAINT_ID = orderConstraintId;
            ruleDetail.LOC_CONSTRAINT_ID = locConstraintId;
            ruleDetail.SKU_CONSTRAINT_ID = skuConstraintId;
            return ruleDetail;
        }

        /// <summary>
        /// Same flow as CreateDetail but without the rule lock. It relies on the DTO's GUID
        /// matching a stored detail so GenerateRuleDetail keeps its LINE_ID.
        /// </summary>
        public void EditDetail(TaskAssignRuleSetDetailEditDTO ruleDetail, List<ConstraintsDetailEditDTO> constraintDetailsOfShippingOrder, List<ConstraintsDetailEditDTO> constraintDetailsOfLoc, List<ConstraintsDetailEditDTO> constraintDetailsOfSku)
        {
            var service = unity.Resolve<ITaskAssignRuleSettingService>();
            var constraintService = unity.Resolve<IConstraintService>();
            {
                UnitOfWorkWrap.ProhibitCommit();
                ruleDetail = GenerateRuleDetail(ruleDetail, constraintDetailsOfShippingOrder, constraintDetailsOfLoc, constraintDetailsOfSku);
                service.EditDetail(ruleDetail);
                UnitOfWorkWrap.ResetCommit();
                this.Commit();
            }
        }

        /// <summary>
        /// Deletes each rule with its details and their constraint rows. Results line up with
        /// ruleIds by position, since SyncResult carries no id.
        /// </summary>
        public List<DTO.Other.SyncResult> DeleteAsPossible(List<string> ruleIds)
        {
            var service = unity.Resolve<ITaskAssignRuleSettingService>();
            var constraintService = unity.Resolve<IConstraintService>();
            var result = new List<DTO.Other.SyncResult>();
            foreach (var ruleId in ruleIds)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    // Read before the deletes so the constraint ids of every detail are still
                    // available for cleanup below.
                    var ruleDetailsFromDb = service.GetDetails(ruleId);
                    service.DeleteDetails(ruleId);
                    service.Delete(ruleId);
                    foreach (var ruleDetail in ruleDetailsFromDb)
                    {
                        if (!string.IsNullOrEmpty(ruleDetail.ORDER_CONSTRAINT_ID))
                        {
                            constraintService.DeleteDetails(ruleDetail.ORDER_CONSTRAINT_ID);
                        }
                        if (!string.IsNullOrEmpty(ruleDetail.LOC_CONSTRAINT_ID))
                        {
                            constraintService.DeleteDetails(ruleDetail.LOC_CONSTRAINT_ID);
                        }
                        if (!string.IsNullOrEmpty(ruleDetail.SKU_CONSTRAINT_ID))
                        {
                            constraintService.DeleteDetails(ruleDetail.SKU_CONSTRAINT_ID);
                        }
                    }
                    UnitOfWorkWrap.ResetCommit();
                    this.Commit();
                    result.Add(new DTO.Other.SyncResult() { IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    // Called before the failure is recorded, so the next rule id runs on a reset
                    // unit of work.
                    UnitOfWorkWrap.Reset();
                    result.Add(new DTO.Other.SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message });
                    LogEx.LogInfo($"TaskAssignRuleSettingAppService.DeleteAsPossible:{ex.JsonSerializer()}");
                }
            }

            return result;
        }

        /// <summary>
        /// Per-detail version of DeleteAsPossible, with one result per GUID in input order. If
        /// GetDetail returns null, reading its constraint ids throws and that GUID is reported as
        /// N.
        /// </summary>
        public List<DTO.Other.SyncResult> DeleteDetailsAsPossible(List<string> guidIds)
        {
            var service = unity.Resolve<ITaskAssignRuleSettingService>();
            var constraintService = unity.Resolve<IConstraintService>();
            var result = new List<DTO.Other.SyncResult>();
            foreach (var guidId in guidIds)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    // Fetched before DeleteDetail so its constraint ids can still be read
                    // afterwards.
                    var ruleDetailFromDb = service.GetDetail(guidId);
                    service.DeleteDetail(guidId);

                    if (!string.IsNullOrEmpty(ruleDetailFromDb.ORDER_CONSTRAINT_ID))
                    {
                        constraintService.DeleteDetails(ruleDetailFromDb.ORDER_CONSTRAINT_ID);
                    }
                    if (!string.IsNullOrEmpty(ruleDetailFromDb.LOC_CONSTRAINT_ID))
                    {
                        constraintService.DeleteDetails(ruleDetailFromDb.LOC_CONSTRAINT_ID);
                    }
                    if (!string.IsNullOrEmpty(ruleDetailFromDb.SKU_CONSTRAINT_ID))
                    {
                        constraintService.DeleteDetails(ruleDetailFromDb.SKU_CONSTRAINT_ID);
                    }

                    UnitOfWorkWrap.ResetCommit();
                    this.Commit();
                    result.Add(new DTO.Other.SyncResult() { IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    UnitOfWorkWrap.Reset();
                    result.Add(new DTO.Other.SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message });
                    LogEx.LogInfo($"TaskAssignRuleSettingAppService.DeleteDetailsAsPossible:{ex.JsonSerializer()}");
                }
            }
            return result;
        }
    }
}
