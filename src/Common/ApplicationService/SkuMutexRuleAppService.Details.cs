/*
 * Maintains SKU mutex rule details together with the constraint detail rows they point to, through
 * ISkuMutexRuleService and IConstraintService resolved from the work context. Create and edit both
 * stamp a generated constraint id onto every constraint row and onto the rule detail, then save
 * both. That id is built from the prefix SMR, the rule id and a line number, and an empty
 * constraint list leaves the detail's CONSTRAINT_ID null. Each method runs its service calls
 * between ProhibitCommit and ResetCommit before calling this.Commit, and the batch delete also
 * calls Reset on failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Transactions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.StoreStructure;
using Quantum.Framework;
using FunctionStatusProxyService;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.FrameworkApiResult;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class SkuMutexRuleAppService: IAppService
    {
        /// <summary>
        /// Kept from the constructor and exposed through the UnitOfWork and UnitOfWorkWrap
        /// properties below. Nothing here reassigns them.
        /// </summary>
        private IWmsWorkContext unity;
        private UnitOfWork<scmwmsContext> unitOfWork;
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;


        public SkuMutexRuleAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }

        /// <summary>
        /// UnitOfWork
        /// </summary>
        public UnitOfWork<scmwmsContext> UnitOfWork => unitOfWork;

        /// <summary>
        /// UnitOfWorkWrap
        /// </summary>
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap => unitOfWorkWrap;

        /// <summary>
        /// 创建货品冲突规则明细
        /// </summary>
        /// <param name="ruleDetail">规则明细</param>
        /// <param name="constraintDetails">限制明细</param>
        public void CreateDetail(SkuMutexRuleDetailEditDTO ruleDetail, List<ConstraintsDetailEditDTO> constraintDetails)
        {
            // The lock is keyed by the CONSTRAINT_ID the caller passed in, read before this method
            // overwrites that field, and retries once on contention. The warehouse id must be set
            // before Lock is called.
            using (QuantumLockManagerProxy quantumLock = QuantumLockManagerProxy.GetQuantumLockManager<SkuMutexRuleOperationDesc>(nameof(SkuMutexRuleOperationDesc.SkuMutexRuleAddDetail),
                ruleDetail.CONSTRAINT_ID, null, QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                quantumLock.SetWhId(CommonMethod.GetWhGid(unity));
                quantumLock.Lock();

                var skuMutexRuleService = unity.Resolve<ISkuMutexRuleService>();
                var constraintService = unity.Resolve<IConstraintService>();

                UnitOfWorkWrap.ProhibitCommit();

                // 限制ID以冲突规则ID作为业务ID
                var maxLineId = skuMutexRuleService.GetMaxLineId(ruleDetail.SKU_MUTEX_RULE_ID);
                // The rule's current maximum line id, converted to int, feeds
                // GenerateConstraintId. A value Convert.ToInt32 cannot convert throws before any
                // constraint row is created.
                string constraintId = null;
                // constraintDetails must not be null, since Count is read directly. An empty list
                // skips id generation and leaves constraintId null.
                if (constraintDetails.Count > 0)
                {
                    constraintId = constraintService.GenerateConstraintId("SMR", ruleDetail.SKU_MUTEX_RULE_ID, Convert.ToInt32(maxLineId));

                    foreach (var item in constraintDetails)
                    {
                        item.CONSTRAINT_ID = constraintId;
                    }

                    constraintService.CreateDetails(constraintDetails);
                }

                // Written in both branches, so a detail without constraints is stored with a null
                // CONSTRAINT_ID.
                ruleDetail.CONSTRAINT_ID = constraintId;

                skuMutexRuleService.CreateDetail(ruleDetail);

                // ResetCommit comes after the last service call and before Commit, pairing with
                // the ProhibitCommit above. If any step throws, neither runs, and the using block
                // still releases the lock.
                UnitOfWorkWrap.ResetCommit();

                this.Commit();
            }
        }

        /// <summary>
        /// 编辑货品冲突规则明细
        /// </summary>
        /// <param name="ruleDetail">规则明细</param>
        /// <param name="constraintDetails">限制明细</param>
        public void EditDetail(SkuMutexRuleDetailEditDTO ruleDetail, List<ConstraintsDetailEditDTO> constraintDetails)
        {
            // No lock is taken here, unlike CreateDetail.
            var skuMutexRuleService = unity.Resolve<ISkuMutexRuleService>();
            var constraintService = unity.Resolve<IConstraintService>();
            UnitOfWorkWrap.ProhibitCommit();

            string constraintId = null;
            // The stored detail is looked up by GUID to find its old constraint id. Those rows are
            // deleted first, so the edit replaces them rather than adding to them. If no detail is
            // found, the ?. leaves the id null and nothing is deleted.
            sku_mutex_rule_detail detailEntity = skuMutexRuleService.GetDetail(ruleDetail.GUID);
            if (!string.IsNullOrEmpty(detailEntity?.CONSTRAINT_ID))
            {
                constraintService.DeleteDetails(detailEntity?.CONSTRAINT_ID);
            }

            if (constraintDetails.Count > 0)
            {
                // The id is built from the detail's own LINE_ID rather than from the rule's
                // maximum line id used by CreateDetail.
                constraintId = constraintService.GenerateConstraintId("SMR", ruleDetail.SKU_MUTEX_RULE_ID, Convert.ToInt32(ruleDetail.LINE_ID));
                foreach (var item in constraintDetails)
                {
                    item.CONSTRAINT_ID = constraintId;
                }

                constraintService.CreateDetails(constraintDetails);
            }

            ruleDetail.CONSTRAINT_ID = constraintId;

            skuMutexRuleService.EditDetail(ruleDetail);

            UnitOfWorkWrap.ResetCommit();
            this.Commit();
        }

        /// <summary>
        /// 删除货品冲突规则明细
        /// </summary>
        public List<SyncResult> DeleteAsPossible(List<string> ruleIds)
        {
            var skuMutexRuleService = unity.Resolve<ISkuMutexRuleService>();
            var constraintService = unity.Resolve<IConstraintService>();
            var syncResults = new List<SyncResult>();

            foreach (var ruleId in ruleIds)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    // Details are read before they are deleted because their CONSTRAINT_ID values
                    // are needed afterwards to remove the matching constraint rows.
                    var list = skuMutexRuleService.GetDetails(ruleId);

                    skuMutexRuleService.DeleteDetails(ruleId);
                    skuMutexRuleService.Delete(ruleId);

                    foreach (var item in list)
                    {
                        if (!string.IsNullOrEmpty(item.CONSTRAINT_ID))
                        {
                            constraintService.DeleteDetails(item.CONSTRAINT_ID);
                        }
                    }
                    
                    UnitOfWorkWrap.ResetCommit();
                    this.Commit();

                    // Exactly one result is added per rule id, success or failure, so results line
                    // up with ruleIds by position even though they carry no id.
                    syncResults.Add(new SyncResult() { IS_OK = "Y" });
                }
                catch (Exception e)
                {
                    // Reset is called before recording the failure, so the next rule id starts
                    // from a reset UnitOfWorkWrap rather than from the failed one's state.
                    UnitOfWorkWrap.Reset();
                    syncResults.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = e.Message });
                    LogEx.LogInfo("SkuMutexRuleAppService.DeleteAsPossible:" + JsonConvert.JsonSerializer(e, false));
                }
            }

            return syncResults;
        }

    }
}
