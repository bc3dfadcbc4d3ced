/*
 * Application service for destination location rules and their detail lines, with each write sent
 * to the rule process service. Each write runs between UnitOfWorkWrap.ProhibitCommit and
 * this.Commit, and Create, CreateDetail, EditDetail and UpdateRuleDetailEnableTag also hold a lock
 * scoped to the warehouse. Detail create and edit store up to three JSON condition sets as
 * constraints in ConstraintService, with ids of the form type + "|ruleId|lineId", and write those
 * ids back into the DTO. The two bulk deletes handle each id separately, catching failures per
 * item and returning one SyncResult per input id.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache.Rule;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Setting.DestinationLocRule;
using System;
using Quantum.Framework;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.JsonEx;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public partial class DestinationLocRuleAppService : AppServiceBase
    {
        /// <summary>
        /// CreateDetail, EditDetail and UpdateRuleDetailEnableTag call Init(ruleId) on this before
        /// any other call on it, and CreateDetail reads MaxLineId only after that Init; the delete
        /// methods do not call Init.
        /// </summary>
        private IDestinationLocRuleProcessService _processService;
        /// <summary>
        /// Register(ruleId) must be called before GetDetails or GetDetail, since both delete
        /// methods register the rule first and then read its details from this object.
        /// </summary>
        private IDestinationLocRuleRelatedData _ruleRelatedData;

        /// <summary>
        /// The work context and both units of work go to AppServiceBase; the two rule services are
        /// kept for the write methods below.
        /// </summary>
        public DestinationLocRuleAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap, IDestinationLocRuleProcessService processService, IDestinationLocRuleRelatedData ruleRelatedData)
            : base(unity, unitOfWork, unitOfWorkWrap)
        {
            _processService = processService;
            _ruleRelatedData = ruleRelatedData;
        }

        /// <summary>
        /// Takes the lock named "CreateDestinationLocRule" for this rule id in the current
        /// warehouse, and returns whatever the process service's Create returns.
        /// </summary>
        public string Create(DestinationLocRuleEditDTO rule)
        {
            using(var fs = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("CreateDestinationLocRule", rule.DESTINATION_LOC_RULE_ID))
            {
                fs.SetWhId(this.Unity.GetWhGid());
                fs.Lock();

                // If _processService.Create throws, this.Commit is never reached and the exception
                // leaves the using block, which disposes the lock.
                UnitOfWorkWrap.ProhibitCommit();
                string result = _processService.Create(rule);
                this.Commit();
                return result;
            }
        }

        /// <summary>
        /// Unlike Create, no lock is taken here; the edit goes straight to the process service
        /// between ProhibitCommit and Commit.
        /// </summary>
        public void Edit(DestinationLocRuleEditDTO rule)
        {
            UnitOfWorkWrap.ProhibitCommit();
            _processService.Edit(rule);
            this.Commit();
        }

        public string CreateDetail(DestinationLocRuleDetailEditDTO ruleDetail)
        {
            // The lock is keyed by the rule id, not a detail id, and uses RetryOneTimes, so two
            // detail creations for the same rule in one warehouse contend for the same lock.
            using (var fs = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("CreateDestinationLocRuleDetail", ruleDetail.DESTINATION_LOC_RULE_ID, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                fs.SetWhId(this.Unity.GetWhGid());
                fs.Lock();

                UnitOfWorkWrap.ProhibitCommit();
                // Init runs first because MaxLineId, read below for both the sort entry and the
                // constraint keys, comes from the process service state set up for this rule.
                string ruleId = ruleDetail.DESTINATION_LOC_RULE_ID;
                //规则初始化
                _processService.Init(ruleId);
                //明细顺位以及约束创建
                _processService.CreateDetailSort(ruleId, _processService.MaxLineId, ruleDetail.RULE_DETAIL_SORT);
                // For rule "R1" with MaxLineId 3 the ids are "Destination|R1|3", "Order|R1|3" and
                // "DITD|R1|3"; a field whose JSON is null or empty gets a null id instead.
                ruleDetail.DESTINATION_CONSTRAINTS_ID = CreateContraint($"|{ruleId}|{_processService.MaxLineId}", "Destination", ruleDetail.DESTINATION_CONSTRAINTS);
                ruleDetail.ORDER_CONSTRAINTS_ID = CreateContraint($"|{ruleId}|{_processService.MaxLineId}", "Order", ruleDetail.ORDER_CONSTRAINTS);
                ruleDetail.TASK_DETAIL_CONSTRAINTS_ID = CreateContraint($"|{ruleId}|{_processService.MaxLineId}", "DITD", ruleDetail.TASK_DETAIL_CONSTRAINTS);
                // The DTO now carries the new constraint ids, so the stored detail points at the
                // constraints just created; the returned guid identifies the new detail.
                string guid = _processService.CreateDetail(ruleDetail);
                this.Commit();
                return guid;
            }
        }

        public void EditDetail(DestinationLocRuleDetailEditDTO ruleDetail)
        {
            // The lock is keyed by the detail GUID under "EditDestinationLocRuleDetail", the same
            // name UpdateRuleDetailEnableTag uses, so an edit and an enable/disable of one detail
            // contend for the same lock.
            using(var fs = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("EditDestinationLocRuleDetail", ruleDetail.GUID, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {

                fs.SetWhId(this.Unity.GetWhGid());
                fs.Lock();
                UnitOfWorkWrap.ProhibitCommit();

                string ruleId = ruleDetail.DESTINATION_LOC_RULE_ID;
                // Init is called for the rule before the sort and detail calls, as in
                // CreateDetail.
                _processService.Init(ruleId);

                //原约束删除
                List<string> originContraintIds = new List<string>() {
                        ruleDetail.DESTINATION_CONSTRAINTS_ID,
                        ruleDetail.ORDER_CONSTRAINTS_ID,
                        ruleDetail.TASK_DETAIL_CONSTRAINTS_ID
                    }.RemoveNull().Distinct().ToList();
                // The old ids come from the incoming DTO, with nulls dropped and duplicates
                // removed. They are deleted first because the new ids below use the same
                // type|ruleId|lineId form, so an unchanged line yields the same ids again.
                this.DeleteConstraints(originContraintIds);
                //明细顺位以及约束创建
                _processService.DeleteDetailSort(ruleId, ruleDetail.LINE_ID);
                // The line's sort entry is removed and then created again at the requested
                // RULE_DETAIL_SORT, rather than updated in place.
                _processService.CreateDetailSort(ruleId, ruleDetail.LINE_ID, ruleDetail.RULE_DETAIL_SORT);
                ruleDetail.DESTINATION_CONSTRAINTS_ID = CreateContraint($"|{ruleId}|{ruleDetail.LINE_ID}", "Destination", ruleDetail.DESTINATION_CONSTRAINTS);
                ruleDetail.ORDER_CONSTRAINTS_ID = CreateContraint($"|{ruleId}|{ruleDetail.LINE_ID}", "Order", ruleDetail.ORDER_CONSTRAINTS);
                ruleDetail.TASK_DETAIL_CONSTRAINTS_ID = CreateContraint($"|{ruleId}|{ruleDetail.LINE_ID}", "DITD", ruleDetail.TASK_DETAIL_CONSTRAINTS);

                _processService.EditDetail(ruleDetail);
                this.Commit();
            }
        }

        /// <summary>
        /// Each rule id is deleted in its own commit, so a failure on one rule does not undo
        /// earlier rules or stop later ones. The result list has one entry per input id, in input
        /// order.
        /// </summary>
        public List<SyncResult> DeleteAsPossible(List<String> ruleIds)
        {
            var resultList = new List<SyncResult>();
            foreach(var ruleId in ruleIds)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    _ruleRelatedData.Register(ruleId);
                    var details = _ruleRelatedData.GetDetails();
                    // Gathers every non-null constraint id across all of the rule's details into
                    // one list without duplicates.
                    var contraintIds = details.SelectMany(x => new List<string>() { x.DESTINATION_CONSTRAINTS_ID, x.ORDER_CONSTRAINTS_ID, x.TASK_DETAIL_CONSTRAINTS_ID }.RemoveNull().Distinct().ToList()).ToList().Distinct().ToList();
                    // Order of deletion: constraints, then each detail's sort entry and the detail
                    // itself, and finally the rule header.
                    DeleteConstraints(contraintIds);

                    foreach (var item in details)
                    {
                        _processService.DeleteDetailSort(ruleId, item.LINE_ID);
                        _processService.DeleteDetail(ruleId, item.GUID);
                    }
                    _processService.Delete(ruleId);
                    this.Commit();
                    resultList.Add(new SyncResult() { IS_OK = "Y"});
                }
                catch (Exception ex)
                {
                    // On failure the wrap is reset before the next rule's ProhibitCommit, and an
                    // "N" entry carries the exception message.
                    UnitOfWorkWrap.Reset();
                    resultList.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message});
                    // The whole exception is serialized to JSON and written at info level; it is
                    // not rethrown.
                    LogEx.LogInfo("DestinationLocRuleAppService.DeleteAsPossible:" + JsonConvert.JsonSerializer(ex,false));
                }
            }
            return resultList;
        }

        public List<SyncResult> DeleteDetailAsPossible(string ruleId, List<string> guIds)
        {
            var resultList = new List<SyncResult>();
            // The rule is registered once, before the loop, so every guid is looked up among the
            // details of this one rule.
            _ruleRelatedData.Register(ruleId);
            foreach (var guId in guIds)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    // Any exception from looking up the detail is caught below like any other
                    // failure and yields an "N" result for that guid.
                    var detail = _ruleRelatedData.GetDetail(guId);
                    //原约束删除
                    List<string> originContraintIds = new List<string>() {
                        detail.DESTINATION_CONSTRAINTS_ID,
                        detail.ORDER_CONSTRAINTS_ID,
                        detail.TASK_DETAIL_CONSTRAINTS_ID
                    }.RemoveNull().Distinct().ToList();
                    // The detail's own constraints are removed before its sort entry and row, in
                    // the same order as DeleteAsPossible.
                    this.DeleteConstraints(originContraintIds);
                    //删除明细
                    _processService.DeleteDetailSort(ruleId, detail.LINE_ID);
                    _processService.DeleteDetail(ruleId, guId);
                    this.Commit();
                    resultList.Add(new SyncResult() { IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    // As in DeleteAsPossible, the wrap is reset so the next guid starts its own
                    // unit of work.
                    UnitOfWorkWrap.Reset();
                    resultList.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message });
                    LogEx.LogInfo("DestinationLocRuleAppService.DeleteDetailAsPossible:" + JsonConvert.JsonSerializer(ex, false));
                }
            }
            return resultList;
        }

        /// <summary>
        /// Shares the lock name and GUID key with EditDetail; isActive is passed through unchanged
        /// to the process service after Init for the rule.
        /// </summary>
        public void UpdateRuleDetailEnableTag(string ruleId, string guid, string isActive)
        {
            using (var fs = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("EditDestinationLocRuleDetail", guid, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                fs.SetWhId(this.Unity.GetWhGid());
                fs.Lock();
                UnitOfWorkWrap.ProhibitCommit();

                _processService.Init(ruleId);
                _processService.UpdateRuleDetailEnableTag(guid, isActive);
                this.Commit();
            }
        }

        /// <summary>
        /// Saves the constraint "type|ruleId|lineId" (type + key) from the JSON condition list of the detail (ConstraintService's
        /// header and rows, each condition with the table it names) and returns its id; null when the detail gives no conditions.
        /// </summary>
        private string CreateContraint(string key, string type, string constraintsJson)
        {
            // A null or empty JSON yields a null id, which the delete paths later filter out with
            // RemoveNull.
            if (string.IsNullOrEmpty(constraintsJson)) return null;
            var constraintService = Unity.Resolve<ConstraintService>();
            // The type is prefixed to the key, e.g. "DITD" + "|R1|3" gives "DITD|R1|3".
            var constraintId = type + key;
            var values = global::Newtonsoft.Json.JsonConvert.DeserializeObject<List<ConstraintSetValue>>(constraintsJson);
            // The constraint header is created before its detail rows, both under the same
            // constraintId.
            constraintService.Create(constraintService.GeneratedConstraint(constraintId));
            constraintService.CreateDetails(constraintService.GeneratedConstraintDetail(constraintId, values));
            return constraintId;
        }

        /// <summary>Deletes the constraint header and its rows for each id (as TaskDispatchRuleAppService does). An empty list does nothing.</summary>
        private void DeleteConstraints(List<string> constraintIds)
        {
            if (constraintIds == null || constraintIds.Count == 0) return;
            var contraintService = Unity.Resolve<ConstraintService>();
            // For each id the header is deleted first and then its detail rows.
            constraintIds.ForEach(f =>
            {
                contraintService.Delete(f);
                contraintService.DeleteDetails(f);
            });
        }
    }
}
