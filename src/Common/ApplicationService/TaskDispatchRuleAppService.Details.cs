/*
 * Manages task-dispatch rule details, their sort rows and their linked constraints, using Unity,
 * UnitOfWorkWrap and Commit from AppServiceBase. Create and edit build a constraint, a header plus
 * detail rows, from the DTO's ConstraintsDetailEditDTOs. They store its id in CONSTRAINTS_ID and
 * then save the detail, calling ProhibitCommit before the writes and Commit after. Batch deletes
 * run each id in its own try and commit. Successes collapse into one Y entry, and each failure
 * adds its own N entry.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common.EFEx;
using System.Linq;
using static FunctionStatusProxyService.QuantumLockManagerProxy;
using CommonMethod = SCM.WMS7.DTO.Common.CommonMethod;
using Other = SCM.WMS7.DTO.Other;
using Service = SCM.WMS7.Service.Setting;
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Utility;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class TaskDispatchRuleAppService : AppServiceBase
    {
        /// <summary>
        /// Filled after CreateDetailAsPossible or EditDetailAsPossible commits, from the dispatch
        /// service's Detail.
        /// </summary>
        Model.Models.task_dispatch_rule_detail detail;
        public Model.Models.task_dispatch_rule_detail Detail { get => detail; }

        public TaskDispatchRuleAppService(IWmsWorkContext unity, UnitOfWork<Model.Models.scmwmsContext> unitOfWork, UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        /// <summary>
        /// Locked on the rule id because the new line id is derived from the rule's current
        /// maximum.
        /// </summary>
        public void CreateDetailAsPossible(TaskDispatchRuleDetailEditDTO data)
        {
            using var lockManager = GetQuantumLockManager("TaskDispatchRuleAddDetail", data.TASK_DISPATCH_RULE_ID);
            lockManager.SetWhId(CommonMethod.GetWhGid(this.Unity));
            lockManager.Lock();
            var taskDispatchService = this.Unity.Resolve<SCM.WMS7.Service.Setting.TaskDispatchRuleService>();
            var contraintService = this.Unity.Resolve<ConstraintService>();

            UnitOfWorkWrap.ProhibitCommit();
            // Init loads the rule first, and GenerateDetailMaxLineId depends on that loaded rule.
            taskDispatchService.Init(data.TASK_DISPATCH_RULE_ID);
            var newLineId = taskDispatchService.GenerateDetailMaxLineId();

            // With no constraint rows, CONSTRAINTS_ID is left as the caller sent it.
            if (!data.ConstraintsDetailEditDTOs.IsEmpty())
            {
                // The constraint id uses the prefix "TDR", the rule id and the newly generated
                // line id.
                var constraintId = contraintService.GenerateConstraintId("TDR", data.TASK_DISPATCH_RULE_ID, newLineId);
                CreateContraint(constraintId, data.ConstraintsDetailEditDTOs);
                data.CONSTRAINTS_ID = constraintId;
            }
            taskDispatchService.CreateDetail(data);
            this.Commit();

            this.detail = taskDispatchService.Detail;
        }

        /// <summary>
        /// Replaces the detail's constraint. The one named in the DTO is deleted, header and rows,
        /// and the id is nulled. A new one is created only if rows were sent, so an empty list
        /// leaves the detail without a constraint.
        /// </summary>
        public void EditDetailAsPossible(TaskDispatchRuleDetailEditDTO data)
        {
            var taskDispatchService = this.Unity.Resolve<SCM.WMS7.Service.Setting.TaskDispatchRuleService>();

            UnitOfWorkWrap.ProhibitCommit();

            if (!string.IsNullOrEmpty(data.CONSTRAINTS_ID))
            {
                DeleteConstraints(new List<string> { data.CONSTRAINTS_ID });
                data.CONSTRAINTS_ID = null;
            }

            var contraintService = this.Unity.Resolve<ConstraintService>();
            if (!data.ConstraintsDetailEditDTOs.IsEmpty())
            {
                // Uses the detail's existing LINE_ID, so the new constraint id follows the same
                // pattern as at creation.
                var constraintId = contraintService.GenerateConstraintId("TDR", data.TASK_DISPATCH_RULE_ID, data.LINE_ID);
                CreateContraint(constraintId, data.ConstraintsDetailEditDTOs);
                data.CONSTRAINTS_ID = constraintId;
            }
            taskDispatchService.EditDetail(data);
            this.Commit();

            this.detail = taskDispatchService.Detail;
        }

        /// <summary>
        /// Removes the rule, its details and its sorts, then deletes the constraints of whatever
        /// details GetDetails returns, skipping null ids.
        /// </summary>
        public List<DTO.Other.SyncResult> DeleteAsPossible(List<string> ids)
        {
            var taskDispatchService = this.Unity.Resolve<SCM.WMS7.Service.Setting.TaskDispatchRuleService>();

            var result = new List<DTO.Other.SyncResult>();
            var success = false;
            foreach (var id in ids)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    taskDispatchService.Delete(id);
                    taskDispatchService.DeleteDetail(id);
                    taskDispatchService.DeleteDetailSort(id);

                    var details = taskDispatchService.GetDetails(id);
                    if (!details.IsEmpty())
                        DeleteConstraints(details.Select(s => s.CONSTRAINTS_ID).RemoveNull().ToList());

                    this.Commit();
                    // Only the first success adds a result. For ids a, b and c where b fails, the
                    // result is [Y, N with DATA_ID b].
                    if (!success)
                    {
                        result.Add(new DTO.Other.SyncResult() { IS_OK = "Y" });
                        success = true;
                    }
                }
                catch (Exception ex)
                {
                    result.Add(new DTO.Other.SyncResult() { IS_OK = "N", DATA_ID = id, ERROR_MSG = ex.Message });
                }
            }

            return result;
        }

        /// <summary>
        /// InitDetail loads the detail into the service's Detail. That entity is then read after
        /// DeleteDetail for its rule id, line id and constraint id.
        /// </summary>
        public List<DTO.Other.SyncResult> DeleteDetailAsPossible(List<string> guIds)
        {
            var taskDispatchService = this.Unity.Resolve<SCM.WMS7.Service.Setting.TaskDispatchRuleService>();

            var result = new List<DTO.Other.SyncResult>();
            var success = false;
            foreach (var guid in guIds)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    taskDispatchService.InitDetail(guid);
                    taskDispatchService.DeleteDetail(guid);
                    // Sort rows belong to a detail through the rule id and line id, and are
                    // deleted one by one by their GUID.
                    var taskDetialSorts = taskDispatchService.GetDetailDefaultSorts(taskDispatchService.Detail.TASK_DISPATCH_RULE_ID, taskDispatchService.Detail.LINE_ID);
                    if (!string.IsNullOrEmpty(taskDispatchService.Detail.CONSTRAINTS_ID))
                        DeleteConstraints(new List<string> { taskDispatchService.Detail.CONSTRAINTS_ID });

                    foreach (var sort in taskDetialSorts)
                        taskDispatchService.DeleteDetailSort(sort.GUID);

                    this.Commit();
                    if (!success)
                    {
                        result.Add(new DTO.Other.SyncResult() { IS_OK = "Y" });
                        success = true;
                    }
                }
                catch (Exception ex)
                {
                    // Unlike DeleteAsPossible, failures here carry no DATA_ID, so a caller cannot
                    // tell which GUID failed.
                    result.Add(new DTO.Other.SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            return result;
        }

        /// <summary>
        /// Same success-collapsing pattern. Each failure is an N entry with a null DATA_ID.
        /// </summary>
        public List<DTO.Other.SyncResult> DeleteDetailSortAsPossible(List<string> guIds)
        {
            var taskDispatchService = this.Unity.Resolve<SCM.WMS7.Service.Setting.TaskDispatchRuleService>();

            var result = new List<DTO.Other.SyncResult>();
            var success = false;

            foreach (var guid in guIds)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    taskDispatchService.DeleteDetailSort(guid);
                    this.Commit();
                    if (!success)
                    {
                        result.Add(new DTO.Other.SyncResult() { IS_OK = "Y" });
                        success = true;
                    }
                }
                catch (Exception ex)
                {
                    result.Add(new DTO.Other.SyncResult() { IS_OK = "N", DATA_ID = null, ERROR_MSG = ex.Message });
                }
            }
            return result;
        }

        /// <summary>
        /// Deletes each listed constraint, header first and then its detail rows. Returns at once
        /// when IsEmpty reports the list empty.
        /// </summary>
        private void DeleteConstraints(List<string> constraintIds)
        {
            if (constraintIds.IsEmpty()) return;
            var contraintService = this.Unity.Resolve<ConstraintService>();
            constraintIds.ForEach(f =>
            {
                contraintService.Delete(f);
                contraintService.DeleteDetails(f);
            });
        }

        /// <summary>
        /// Locked on the rule id and line id, so sorts for one detail are created one at a time.
        /// </summary>
        public void CreateDetailSort(TaskDispatchRuleDetailSortEditDTO data)
        {
            using var lockManager = GetQuantumLockManager("TaskDispatchRuleAddDetailSort", data.TASK_DISPATCH_RULE_ID, data.LINE_ID);
            lockManager.SetWhId(CommonMethod.GetWhGid(this.Unity));
            lockManager.Lock();
            var contraintService = this.Unity.Resolve<ConstraintService>();
            var taskDispatchService = this.Unity.Resolve<SCM.WMS7.Service.Setting.TaskDispatchRuleService>();

            UnitOfWorkWrap.ProhibitCommit();
            taskDispatchService.CreateDetailSort(data);
            this.Commit();
        }

        /// <summary>
        /// Returns before creating anything when there are no rows, so a constraint header never
        /// exists without detail rows. Otherwise it stamps the id on every row and creates the
        /// header and then the rows.
        /// </summary>
        private void CreateContraint(string constraintId, List<ConstraintsDetailEditDTO> constraintsDetails)
        {
            if (constraintsDetails.IsEmpty()) return;
            constraintsDetails.ForEach(f => f.CONSTRAINT_ID = constraintId);

            var contraintService = this.Unity.Resolve<ConstraintService>();
            var constraint = contraintService.GeneratedConstraint(constraintId);
            contraintService.Create(constraint);
            contraintService.CreateDetails(constraintsDetails);
        }
    }
}
