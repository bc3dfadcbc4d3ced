/*
 * Manages ABC rule details for the current warehouse through IABCRuleService, which is resolved
 * from the work context. Detail create and edit take a lock keyed by the rule id. Bulk deletion
 * handles each rule independently and reports the outcome for each rule.
 */
using SCM.WMS7.DTO.Other;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.Query.Model;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class ABCRuleAppService : IAppService
    {
        private IWmsWorkContext unity;
        private Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> unitOfWork;
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        public ABCRuleAppService(IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }

        public Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> UnitOfWork => unitOfWork;

        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap => unitOfWorkWrap;

        public decimal CreateDetail(ABCRuleDetailEditDTO ruleDetail)
        {
            // The lock key is ABCRuleProcessDetail plus ABC_RULE_ID, and EditDetail uses the same
            // key. Detail changes to one rule in a warehouse therefore go through one lock, while
            // different rules use different keys.
            using var ABCRuleDetailProcess = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<ABCRuleOperationDesc>(
               $"ABCRuleProcessDetail", ruleDetail.ABC_RULE_ID, null,
               FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);
            ABCRuleDetailProcess.SetWhId(CommonMethod.GetWhGid(unity));
            ABCRuleDetailProcess.Lock();
            var ABCAnalysisService = unity.Resolve<IABCRuleService>();
            return ABCAnalysisService.CreateDetail(ruleDetail);
        }

        public void EditDetail(ABCRuleDetailEditDTO ruleDetail)
        {
            using var ABCRuleDetailProcess = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<ABCRuleOperationDesc>(
               $"ABCRuleProcessDetail", ruleDetail.ABC_RULE_ID, null,
               FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);
            ABCRuleDetailProcess.SetWhId(CommonMethod.GetWhGid(unity));
            ABCRuleDetailProcess.Lock();
            var ABCAnalysisService = unity.Resolve<IABCRuleService>();
            ABCAnalysisService.EditDetail(ruleDetail);
        }



        /// <summary>
        /// Each rule is deleted and committed in its own pass, so a failure on one rule does not
        /// undo rules already committed. Results follow ruleIds one-to-one in order and carry no
        /// id, so callers match them by position. An empty list returns an empty result.
        /// </summary>
        public List<SyncResult> DeleteAsPossible(List<string> ruleIds)
        {
            var ABCAnalysisService = unity.Resolve<IABCRuleService>();
            List<SyncResult> results = new List<SyncResult>();
            foreach (var ruleId in ruleIds)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    // The rule's details are deleted before the rule itself, within one
                    // ProhibitCommit/ResetCommit span.
                    ABCAnalysisService.DeleteDetails(ruleId);
                    ABCAnalysisService.Delete(ruleId);
                    UnitOfWorkWrap.ResetCommit();
                    this.Commit();
                    results.Add(new SyncResult() { IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    // Reset drops the failed rule's pending changes before the next rule starts.
                    // The full exception is logged as JSON, while the result gets only its
                    // Message.
                    UnitOfWorkWrap.Reset();
                    results.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message });
                    Quantum.FrameWorkCore.Log.LogEx.LogInfo("ABCRuleAppService.DeleteAsPossible:" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ex, false));

                }
            }

            return results;
        }

    }
}
