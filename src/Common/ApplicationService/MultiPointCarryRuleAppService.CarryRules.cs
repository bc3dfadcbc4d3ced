/*
 * Maintains the detail lines of a multi-point carry rule and the order constraint attached to each
 * line, through the carry rule and constraint services injected at construction. CreateDetail and
 * EditDetail both pass the incoming line through GenerateRuleDetail, which replaces the line's
 * order constraint details and writes the resulting ORDER_CONSTRAINT_ID onto the DTO before the
 * line is saved. Each writing method places its service calls between
 * UnitOfWorkWrap.ProhibitCommit and ResetCommit and then commits once. The two delete methods
 * commit after each rule or line, but rethrow the first exception they meet.
 */
using Quantum.Framework.CacheProvider;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using Quantum.Framework;
using SCM.WMS7.Common;
using Quantum.FrameWorkCore.NetCore;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class MultiPointCarryRuleAppService : AppServiceBase
    {
        private String RuleId;

        private IMultipointCarryRuleService _service;
        private IConstraintService _constraintService;
        /// <summary>
        /// Both services are resolved once here and reused by every method, including
        /// GenerateRuleDetail.
        /// </summary>
        public MultiPointCarryRuleAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            _service = unity.Resolve<IMultipointCarryRuleService>();
            _constraintService = unity.Resolve<IConstraintService>();
        }

        public void CreateDetail(MultiPointCarryRuleDetailEditDTO ruleDetail)
        {
            // The lock is named for the operation and keyed by CARRY_RULE_ID, with a retry-once
            // condition. Its warehouse is set before Lock, and the using block disposes it after
            // the commit.
            using (var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<MultiPointCarryRuleOperationDesc>(
               "MultiPointCarryRuleAddDetail", ruleDetail.CARRY_RULE_ID, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                qlm.SetWhId(CommonMethod.GetWhGid(this.Unity));
                qlm.Lock();
                this.UnitOfWorkWrap.ProhibitCommit();
                ruleDetail = GenerateRuleDetail(ruleDetail);
                _service.CreateDetail(ruleDetail);
                this.UnitOfWorkWrap.ResetCommit();
                this.Commit();
            }
        }

        /// <summary>
        /// Unlike CreateDetail, no lock is taken here. The line is regenerated and saved between
        /// ProhibitCommit and ResetCommit, then committed.
        /// </summary>
        public void EditDetail(MultiPointCarryRuleDetailEditDTO ruleDetail)
        {
            var constraintService = Unity.Resolve<IConstraintService>();
            this.UnitOfWorkWrap.ProhibitCommit();
            ruleDetail = GenerateRuleDetail(ruleDetail);
            _service.EditDetail(ruleDetail);
            this.UnitOfWorkWrap.ResetCommit();
            this.Commit();
        }

        /// <summary>
        /// Returns the same DTO after side effects: the stored line's old order constraint details
        /// are deleted, new ones are created when any are supplied, and ORDER_CONSTRAINT_ID is
        /// overwritten. For example, an edit sending an empty list deletes the old details and
        /// leaves ORDER_CONSTRAINT_ID null. Nothing here commits; the caller does.
        /// </summary>
        public MultiPointCarryRuleDetailEditDTO GenerateRuleDetail(MultiPointCarryRuleDetailEditDTO ruleDetail)
        {
            string orderConstraintId = null;
            // 订单条件
            var oldDetail = _service.GetDetail(ruleDetail.CARRY_RULE_ID, ruleDetail.LINE_ID);
            if (!string.IsNullOrEmpty(oldDetail?.ORDER_CONSTRAINT_ID))
            {
                _constraintService.DeleteDetails(oldDetail?.ORDER_CONSTRAINT_ID);
            }
            // OrderConstraintDetails must not be null, since Count is read directly.
            if (ruleDetail.OrderConstraintDetails.Count > 0)
            {
                // The id is built from the prefix, the rule id and the line id converted to an
                // integer, so LINE_ID must be convertible by Convert.ToInt32.
                orderConstraintId = _constraintService.GenerateConstraintId("CARR-ORD",
                    ruleDetail.CARRY_RULE_ID,
                    Convert.ToInt32(ruleDetail.LINE_ID));
                // Order constraint fields can resolve only to the device_interactive_task table.
                var tableArr = new Type[] { typeof(device_interactive_task) };
                foreach (var item in ruleDetail.OrderConstraintDetails)
                {
                    item.CONSTRAINT_ID = orderConstraintId;
                    item.TABLE_NAME_SC = CommonMethod.GetDBTableName(item.TABLE_FIELD, tableArr);
                }
                _constraintService.CreateDetails(ruleDetail.OrderConstraintDetails);
            }
            ruleDetail.ORDER_CONSTRAINT_ID = orderConstraintId;
            return ruleDetail;
        }
        public List<SyncResult> DeleteCarryRuleAsPossible(List<string> ruleIds)
        {
            var results = new List<SyncResult>();
            // Each rule is deleted and committed on its own. On failure an N entry is added and
            // the exception rethrown, so the loop stops, the caller gets the exception instead of
            // the list, and rules committed earlier stay deleted.
            foreach (var ruleId in ruleIds)
            {
                try
                {
                    this.UnitOfWorkWrap.ProhibitCommit();
                    _service.Delete(ruleId);
                    _service.DeleteDetail(ruleId);
                    var list = _service.SearchDetail(ruleId)
                    .Where(c => !string.IsNullOrEmpty(c.ORDER_CONSTRAINT_ID));
                    foreach (var detail in list)
                    {
                        _constraintService.DeleteDetails(detail.ORDER_CONSTRAINT_ID);
                    }
                    this.UnitOfWorkWrap.ResetCommit();
                    this.Commit();
                    // Success entries carry no DATA_ID; only failure entries identify the rule.
                    results.Add(new SyncResult() { IS_OK = "Y" });
                }
                catch (Exception e)
                {
                    results.Add(new SyncResult()
                    {
                        DATA_ID = ruleId,
                        IS_OK = "N",
                        ERROR_MSG = e.Message
                    });
                    throw;
                }
            }

            return results;
        }
        public List<SyncResult> DeleteCarryRuleDetailAsPossible(List<MultiPointCarryRuleDetailEditDTO> list)
        {
            var results = new List<SyncResult>();
            // Same per-line commit and rethrow behaviour as DeleteCarryRuleAsPossible. A failure
            // entry names the line as the rule id and line id joined by a space.
            foreach (var item in list)
            {
                try
                {
                    this.UnitOfWorkWrap.ProhibitCommit();
                    _service.DeleteDetail(item.CARRY_RULE_ID, item.LINE_ID);
                    var t = _service.GetDetail(item.CARRY_RULE_ID, item.LINE_ID);
                    if (!string.IsNullOrEmpty(t.ORDER_CONSTRAINT_ID))
                    {
                        _constraintService.DeleteDetails(t.ORDER_CONSTRAINT_ID);
                    }
                    this.UnitOfWorkWrap.ResetCommit();
                    this.Commit();
                    results.Add(new SyncResult() { IS_OK = "Y" });
                }
                catch (Exception e)
                {
                    results.Add(new SyncResult()
                    {
                        DATA_ID = item.CARRY_RULE_ID + " " + item.LINE_ID,
                        IS_OK = "N",
                        ERROR_MSG = e.Message
                    });
                    throw;
                }
            }

            return results;
        }
    }
}
