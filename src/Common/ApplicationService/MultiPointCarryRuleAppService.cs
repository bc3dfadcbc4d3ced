/*
 * Maintains multipoint carry-rule detail lines and the order-constraint rows linked to them,
 * working through a rule service and a constraint service. CreateDetail runs GenerateRuleDetail
 * and the detail write under a per-rule warehouse lock. The two write steps sit between
 * ProhibitCommit and ResetCommit and are then committed by a single Commit. The two delete methods
 * go rule by rule or line by line, and each item gets its own commit. One SyncResult is added per
 * item.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Transaction;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DAO.Interface;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class MultiPointCarryRuleAppService : AppServiceBase
    {

        private string RuleId;
        /// <summary>
        /// Rule-side store used here for the rule header and its detail lines: Get, Search, Create
        /// and Delete of details, plus Delete of the rule.
        /// </summary>
        private IService.IMultipointCarryRuleService _service;
        private IService.IConstraintService _constraintService;
        public void CreateDetail(MultiPointCarryRuleDetailEditDTO ruleDetail)
        {
            // Lock name plus rule id scopes the lock to one rule in the current warehouse, so
            // detail creation for different rules does not share a lock.
            using (var lm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<MultiPointCarryRuleOperationDesc>("MultiPointCarryRuleAddDetail", ruleDetail.CARRY_RULE_ID))
            {
                lm.SetWhId(CommonMethod.GetWhGid(this.Unity));
                lm.Lock();
                // GenerateRuleDetail writes constraint rows before the detail write, and both are
                // committed together by the Commit that follows ResetCommit.
                UnitOfWorkWrap.ProhibitCommit();
                ruleDetail = GenerateRuleDetail(ruleDetail);
                _service.CreateDetail(ruleDetail);
                UnitOfWorkWrap.ResetCommit();
                this.Commit();
            }
        }
        /// <summary>
        /// 生成规则明细信息
        /// </summary>
        /// <param name="ruleDetail"></param>
        /// <returns></returns>
        public MultiPointCarryRuleDetailEditDTO GenerateRuleDetail(MultiPointCarryRuleDetailEditDTO ruleDetail)
        {
            string ConstraintId = null;
            var detail = _service.GetDetail(ruleDetail.CARRY_RULE_ID, ruleDetail.LINE_ID);
            // Any constraint rows already linked to this rule line are removed first, so saving a
            // line replaces its constraints instead of adding to them.
            if (!string.IsNullOrEmpty(detail?.ORDER_CONSTRAINT_ID))
            {
                _constraintService.DeleteDetails(detail?.ORDER_CONSTRAINT_ID);
            }
            // OrderConstraintDetails must not be null, because Count is read without a check.
            if (ruleDetail.OrderConstraintDetails.Count > 0)
            {
                ConstraintId = _constraintService.GenerateConstraintId("CARR-ORD", ruleDetail.CARRY_RULE_ID, Convert.ToInt32(ruleDetail.LINE_ID));
                Type[] tabletypes = new Type[] { typeof(device_interactive_task) };
                foreach (var OrdConstraint in ruleDetail.OrderConstraintDetails)
                {
                    OrdConstraint.CONSTRAINT_ID = ConstraintId;
                    // Field names are resolved only against device_interactive_task.
                    OrdConstraint.TABLE_NAME_SC = CommonMethod.GetDBTableName(OrdConstraint.TABLE_FIELD, tabletypes);
                }

                _constraintService.CreateDetails(ruleDetail.OrderConstraintDetails);

            }
            // With an empty constraint list this stays null, so the line ends up with no
            // constraint link after its old rows are deleted.
            ruleDetail.ORDER_CONSTRAINT_ID = ConstraintId;
            return ruleDetail;
        }
        /// <summary>
        /// 删除搬运规则
        /// </summary>
        /// <param name="ruleIds"></param>
        /// <returns></returns>
        public List<SyncResult> DeleteCarryRuleAsPossible(List<string> ruleIds)
        {
            List<SyncResult> syncResults = new List<SyncResult>();
            // Each rule is committed on its own, so rules handled before a failing one stay
            // committed.
            foreach (var ruleId in ruleIds)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    _service.Delete(ruleId);
                    _service.DeleteDetail(ruleId);
                    var grpOrderCst = _service.SearchDetail(ruleId).Where(c => !string.IsNullOrEmpty(c.ORDER_CONSTRAINT_ID));
                    foreach (var item in grpOrderCst)
                    {
                        _constraintService.DeleteDetails(item.ORDER_CONSTRAINT_ID);
                    }

                    UnitOfWorkWrap.ResetCommit();
                    this.Commit();
                    syncResults.Add(new SyncResult { IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    syncResults.Add(new SyncResult { DATA_ID = ruleId, IS_OK = "N", ERROR_MSG = ex.Message });
                    // The failure is recorded and then rethrown, so the caller gets the exception
                    // and not the result list. Successful entries carry no DATA_ID.
                    throw;
                }
            }
            return syncResults;
        }
        /// <summary>
        /// 删除搬运规则明细
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public List<SyncResult> DeleteCarryRuleDetailAsPossible(List<MultiPointCarryRuleDetailEditDTO> list)
        {
            List<SyncResult> syncResults = new List<SyncResult>();
            // Each line is committed separately, in the order the list gives.
            foreach (var detail in list)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    _service.DeleteDetail(detail.CARRY_RULE_ID, detail.LINE_ID);
                    var multipointCarryRuleDetail = _service.GetDetail(detail.CARRY_RULE_ID, detail.LINE_ID);
                    if (!string.IsNullOrEmpty(multipointCarryRuleDetail.ORDER_CONSTRAINT_ID))
                    {
                        _constraintService.DeleteDetails(multipointCarryRuleDetail.ORDER_CONSTRAINT_ID);
                    }

                    UnitOfWorkWrap.ResetCommit();
                    this.Commit();
                    syncResults.Add(new SyncResult { IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    // The id of a failed entry is the rule id and the line id joined by a space,
                    // for example "R1 3".
                    syncResults.Add(new SyncResult { DATA_ID = detail.CARRY_RULE_ID + @" " + detail.LINE_ID, IS_OK = "N", ERROR_MSG = ex.Message });
                    throw;
                }
            }
            return syncResults;
        }
    }
}
