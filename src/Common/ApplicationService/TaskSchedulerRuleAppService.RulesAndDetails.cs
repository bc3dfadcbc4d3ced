/*
 * Manages task scheduler rules and their detail lines, keeping each rule's constraint records and
 * default detail sorts in step with the rule rows. Most public methods call
 * UnitOfWorkWrap.ProhibitCommit and then hand the work to three services: row work goes to
 * processService, constraint work to a ConstraintService resolved from Unity, and sort work to
 * dispatchRuleService. Each such method then calls Commit once at the end. Detail, ordering and
 * constraint edits first take a lock built from the rule id and the warehouse id. Detail methods
 * give processService.Init the rule id before any line id is generated or any detail is saved. The
 * two batch deletes handle each id on its own, so one failure does not stop the rest.
 */
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.QuantumFunException;
using Quantum.Framework;
using SCM.WMS7.Validation.Validation.Schedule;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Service.Common.CommonMethods;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.PersistentLog;
using System;
using SCM.WMS7.Service.Setting.TaskSchedulerRule;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Cache.Rule;
using SCM.WMS7.DTO.WMS.Edit;
using SCM.WMS7.Service.Setting;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class TaskSchedulerRuleAppService : AppServiceBase
    {
        /// <summary>
        /// Set once by the constructor. processService holds the rule and detail rows.
        /// ruleRelatedData supplies a rule's header and details to the batch deletes.
        /// dispatchRuleService owns the default detail sorts.
        /// </summary>
        ITaskSchedulerRuleProcessService processService;
        ITaskSchedulerRuleRelatedData ruleRelatedData;
        TaskDispatchRuleService dispatchRuleService;

        public TaskSchedulerRuleAppService(IWmsWorkContext unity
            , UnitOfWork<scmwmsContext> unitOfWork
            , UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap, ITaskSchedulerRuleProcessService processService, ITaskSchedulerRuleRelatedData ruleRelatedData, TaskDispatchRuleService dispatchRuleService) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.processService = processService;
            this.ruleRelatedData = ruleRelatedData;
            this.dispatchRuleService = dispatchRuleService;
        }

        public string Create(TaskSchedulerRuleEditDTO rule)
        {
            // ProhibitCommit comes before the service call and Commit after it; the write methods
            // below follow the same bracket.
            UnitOfWorkWrap.ProhibitCommit();
            var result= processService.Create(rule);
            this.Commit();
            return result;
        }

        public void Edit(TaskSchedulerRuleEditDTO rule)
        {
            UnitOfWorkWrap.ProhibitCommit();
            processService.Edit(rule);
            this.Commit();
        }

        /// <summary>
        /// 新建任务调度规则明细
        /// </summary>
        public string CreateDetail(TaskSchedulerRuleDetailEditDTO rule)
        {
            //加WH粒度的锁 防止暴增
            using var t = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("CreateTaskSchedulerRuleDetail", rule.TASK_SCHEDULER_RULE_ID, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);
            // SetWhId is applied before Lock, and the using declaration keeps the lock object
            // until the method returns.
            t.SetWhId(CommonMethod.GetWhGid(Unity));
            t.Lock();

            var contraintService = Unity.Resolve<ConstraintService>();
            UnitOfWorkWrap.ProhibitCommit();
            // Init is given the rule id before any line id is generated or the detail is saved.
            processService.Init(rule.TASK_SCHEDULER_RULE_ID);

            // A constraint is made only when the detail carries constraint conditions; otherwise
            // CONSTRAINTS_ID stays as the caller sent it.
            if (!rule.CONSTRAINTS.IsEmpty())
            {
                // The constraint id is built from the prefix "TSR", the rule id and a freshly
                // generated line id.
                string constraint = contraintService.GenerateConstraintId("TSR"
                    , rule.TASK_SCHEDULER_RULE_ID
                    , processService.GenerateMaxLineId());

                CreateContraint(constraint, rule.CONSTRAINTS);
                // CONSTRAINTS_ID is set on rule before GenerateDetailSort and CreateDetail receive
                // the DTO, so the saved detail points at the new constraint.
                rule.CONSTRAINTS_ID = constraint;
            }
            var sortList = dispatchRuleService.GenerateDetailSort(rule);

            foreach (var a in sortList)
            {
                // Each generated sort gets its line id from its own GenerateMaxLineId call, made
                // before CreateSort saves it.
                a.LINE_ID = processService.GenerateMaxLineId();
                dispatchRuleService.CreateSort(a);
            }

            // The detail row is written last, after its constraint and sorts, and its result
            // string is returned after Commit.
            var result = processService.CreateDetail(rule);
            this.Commit();
            return result;
        }

        /// <summary>
        /// 编辑调度规则明细
        /// </summary>
        public void EditDetail(TaskSchedulerRuleDetailEditDTO rule)
        {
            using var t = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("EditTaskSchedulerRuleDetail", rule.TASK_SCHEDULER_RULE_ID, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);
            t.SetWhId(CommonMethod.GetWhGid(Unity));
            t.Lock();
            var contraintService = Unity.Resolve<ConstraintService>();
            UnitOfWorkWrap.ProhibitCommit();
            processService.Init(rule.TASK_SCHEDULER_RULE_ID);

            // The existing constraint is removed and CONSTRAINTS_ID cleared first, so an edit that
            // carries no constraints saves the detail with a null CONSTRAINTS_ID.
            if (!string.IsNullOrEmpty(rule.CONSTRAINTS_ID))
            {
                DeleteConstraints(new System.Collections.Generic.List<string>() { rule.CONSTRAINTS_ID });
                rule.CONSTRAINTS_ID = null;
            }


            // Default sorts stored for this rule and line are deleted before new ones are
            // generated, so an edit replaces them rather than adding to them.
            var defaultSortList = dispatchRuleService.GetDetailDefaultSorts(rule.TASK_SCHEDULER_RULE_ID, rule.LINE_ID);
            foreach (var a in defaultSortList)
            {
                dispatchRuleService.DeleteDetailSort(a.GUID);
            }

            if (!rule.CONSTRAINTS.IsEmpty())
            {
                // Unlike CreateDetail, the id reuses the detail's existing LINE_ID instead of
                // generating a new line id.
                string constraint = contraintService.GenerateConstraintId("TSR"
                    , rule.TASK_SCHEDULER_RULE_ID
                    , rule.LINE_ID);

                CreateContraint(constraint, rule.CONSTRAINTS);
                rule.CONSTRAINTS_ID = constraint;
            }

            var sortList = dispatchRuleService.GenerateDetailSort(rule);

            foreach (var a in sortList)
            {
                // New sorts take the edited detail's LINE_ID rather than a newly generated one.
                a.LINE_ID = rule.LINE_ID;
                dispatchRuleService.CreateSort(a);
            }

            processService.EditDetail(rule);
            this.Commit();
        }

        /// <summary>
        /// 调整明细的执行顺序
        /// </summary>
        public void AdjustProcessExecuteSeqNo(string ruleId, System.Collections.Generic.List<TaskSchedulerRuleDetailEditDTO> rules)
        {

            // The lock is keyed by rule id and warehouse like the detail edits, but uses NoWait
            // instead of RetryOneTimes.
            using var t = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("AdjustProcessExecuteSeqNo", ruleId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            t.SetWhId(CommonMethod.GetWhGid(Unity));
            t.Lock();
            var contraintService = Unity.Resolve<ConstraintService>();
            UnitOfWorkWrap.ProhibitCommit();
            processService.Init(ruleId);
            // The whole list is handed over in one call and saved with a single Commit.
            processService.AdjustProcessExecuteSeqNo(rules);
            this.Commit();

        }

        /// <summary>
        /// Replaces the rule-level constraint. Any existing one is deleted. When constraints is
        /// non-empty, a new id is built from "TSR" and the rule id alone, with no line id. The rule
        /// is then saved through processService.Edit.
        /// </summary>
        public void CreateConstraint(System.Collections.Generic.List<ConstraintsDetailEditDTO> constraints, TaskSchedulerRuleEditDTO entity)
        {
            // The same lock name and rule id as CreateDetail are used here, with NoWait.
            using var t = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("CreateTaskSchedulerRuleDetail", entity.TASK_SCHEDULER_RULE_ID, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            t.SetWhId(CommonMethod.GetWhGid(Unity));
            t.Lock();

            if (!string.IsNullOrEmpty(entity.CONSTRAINTS_ID))
            {
                DeleteConstraints(new System.Collections.Generic.List<string>() { entity.CONSTRAINTS_ID });
            }
            var contraintService = Unity.Resolve<ConstraintService>();

            if (!constraints.IsEmpty())
            {
                string constraintId = contraintService.GenerateConstraintId("TSR", entity.TASK_SCHEDULER_RULE_ID);
                CreateContraint(constraintId, constraints);
                entity.CONSTRAINTS_ID = constraintId;
            }

            processService.Edit(entity);
            this.Commit();

        }

        /// <summary>
        /// Deletes whole rules one by one and returns one SyncResult per id in input order. Entries
        /// carry no DATA_ID, so callers match them by position. For ids A, B, C where B throws, the
        /// result is Y, then N with B's message, then Y.
        /// </summary>
        public System.Collections.Generic.List<SyncResult> DeleteAsPossible(System.Collections.Generic.List<string> ids)
        {
            var result = new System.Collections.Generic.List<SyncResult>();
            foreach (string id in ids)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    // Register is given the id before GetOrder and GetDetails are read. All reads
                    // happen before any delete, so the constraint ids come from the rows as they
                    // stood.
                    ruleRelatedData.Register(id);

                    task_scheduler_rule taskSchedulerRule = ruleRelatedData.GetOrder();
                    var details = ruleRelatedData.GetDetails();
                    var defaultSortList = dispatchRuleService.GetDetailDefaultSorts(id);

                    // Capacity is one slot for the header constraint plus one per detail; three
                    // details give capacity 4.
                    var constraintIds = new System.Collections.Generic.List<string>(details.Count + 1);
                    processService.Delete(id);
                    if (!string.IsNullOrEmpty(taskSchedulerRule.CONSTRAINTS_ID))
                    {
                        constraintIds.Add(taskSchedulerRule.CONSTRAINTS_ID);
                    }

                    foreach (var detail in details)
                    {
                        processService.DeleteDetail(id, detail.GUID);
                        if (!string.IsNullOrEmpty(detail.CONSTRAINTS_ID))
                        {
                            constraintIds.Add(detail.CONSTRAINTS_ID);
                        }
                    }

                    foreach (var a in defaultSortList)
                    {
                        dispatchRuleService.DeleteDetailSort(a.GUID);
                    }

                    // All collected constraints are deleted in one pass after the rule, details
                    // and sorts, and Commit then closes this id's unit.
                    DeleteConstraints(constraintIds);
                    this.Commit();
                    result.Add(new SyncResult() { IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    // Reset is called before the next id starts; the error is recorded in the
                    // result and logged, and the loop goes on.
                    UnitOfWorkWrap.Reset();
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message });
                    Quantum.FrameWorkCore.Log.LogEx.LogInfo("TaskSchedulerRuleAppService.DeleteAsPossible:" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ex));
                }
            }
            return result;
        }

        /// <summary>
        /// 任务调度规则明细删除(支持批量)
        /// </summary>
        public System.Collections.Generic.List<SyncResult> DeleteDetailAsPossible(string id, System.Collections.Generic.List<string> guIds)
        {           
            var result = new System.Collections.Generic.List<SyncResult>();
            foreach (string guId in guIds)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    ruleRelatedData.Register(id);
                    // The detail found by guid supplies the LINE_ID that picks which default sorts
                    // go and the CONSTRAINTS_ID that picks which constraint goes.
                    var detail = ruleRelatedData.GetDetail(guId);

                    if (!string.IsNullOrEmpty(detail.CONSTRAINTS_ID))
                    {
                        DeleteConstraints(new System.Collections.Generic.List<string>() { detail.CONSTRAINTS_ID });
                    }

                    var defaultSortList = dispatchRuleService.GetDetailDefaultSorts(id, detail.LINE_ID);
                    foreach (var a in defaultSortList)
                    {
                        dispatchRuleService.DeleteDetailSort(a.GUID);
                    }
                    processService.DeleteDetail(id, detail.GUID);
                    this.Commit();
                    result.Add(new SyncResult() { IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    UnitOfWorkWrap.Reset();
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message });
                    Quantum.FrameWorkCore.Log.LogEx.LogInfo("TaskSchedulerRuleAppService.DeleteAsPossible:" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ex));
                }
            }
            return result;
        }



        /// <summary>
        /// 删除约束
        /// </summary>
        /// <param name="constraintIds"></param>
        private void DeleteConstraints(System.Collections.Generic.List<string> constraintIds)
        {
            // An empty list returns without resolving ConstraintService; otherwise Delete and then
            // DeleteDetails are called for each id in list order.
            if (constraintIds.IsEmpty())
            {
                return;
            }
            var contraintService = Unity.Resolve<ConstraintService>();
            constraintIds.ForEach(t =>
            {
                contraintService.Delete(t);
                contraintService.DeleteDetails(t);
            });
        }

        private void CreateContraint(string constraintId, System.Collections.Generic.List<ConstraintsDetailEditDTO> constraintsDetails)
        {
            if (constraintsDetails.IsEmpty())
            {
                return;
            }

            // Every detail is stamped with constraintId before GenerateProcessData, so the
            // generated rows carry that id; the caller's DTOs are changed in place.
            constraintsDetails.ForEach(f => f.CONSTRAINT_ID = constraintId);

            //创建设置的约束条件
            var contraintService = Unity.Resolve<ConstraintService>();
            var cds = contraintService.GenerateProcessData(constraintsDetails);
            contraintService.CreateDetails(cds);
        }
    }
}
