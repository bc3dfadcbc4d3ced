/*
 * Coordinates writes to device task rules, their detail lines and the per-line default entries,
 * together with the constraint records those entries point to. Each public method resolves
 * DeviceTaskRuleService, and ConstraintService where needed, from Unity. It calls ProhibitCommit
 * before the writes and this.Commit after them, so rule rows and constraint rows go out under one
 * commit. The two create methods first take a distributed lock keyed on the rule id, plus the line
 * id for default entries, which is held until the method returns. Edits replace a constraint
 * rather than update it, and the delete methods work item by item, reporting results as a
 * SyncResult list.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Setting;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 设备任务规则应用服务
    /// </summary>
    public class DeviceTaskRuleAppService : AppServiceBase
    {
        /// <summary>
        /// Holds the detail taken from the service by the last successful CreateDetailAsPossible;
        /// it stays null until then and no other method here sets it.
        /// </summary>
        device_task_rule_detail detail;

        /// <summary>
        /// 设备任务规则应用服务
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="unitOfWork"></param>
        /// <param name="unitOfWorkWrap"></param>
        public DeviceTaskRuleAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
            : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        /// <summary>
        /// Read-only view of the field above, for callers that need the detail row after
        /// CreateDetailAsPossible has committed.
        /// </summary>
        public device_task_rule_detail Detail { get=> detail; }

        /// <summary>
        /// 创建详情 如果详情被创建 则第二次调用不再创建 适用于第一次创建详情保证的业务场景
        /// </summary>
        /// <param name="data">数据</param>
        public void CreateDetailAsPossible(DeviceTaskRuleDetailEditDTO data)
        {
            //全局唯一分布式锁
            using var manager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
                "DeviceTaskRuleAddDetail",
                data.DEVICE_TASK_RULE_ID,
                default,
                FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);
            // Because the manager is declared with using var, the lock is released only when the
            // method ends, after Commit and the read of service.Detail.
            manager.SetWhId(SCM.WMS7.Service.Common.CommonMethod.GetWhGid(Unity));
            manager.Lock();

            var service = Unity.Resolve<DeviceTaskRuleService>();
            UnitOfWorkWrap.ProhibitCommit();

            service.CreateDetail(data);

            this.Commit();
            // Read after Commit, so the field holds the service's detail once it has been written.
            detail = service.Detail;//获取最新的值
        }

        /// <summary>
        /// 编辑详情
        /// </summary>
        /// <param name="data">数据</param>
        public void EditDetail(DeviceTaskRuleDetailEditDTO data)
        {
            var constraintService = Unity.Resolve<ConstraintService>();
            var service = Unity.Resolve<DeviceTaskRuleService>();
            UnitOfWorkWrap.ProhibitCommit();
            // The existing constraint is deleted and its id cleared first. If
            // ConstraintsDetailEditDTOs is empty, the detail is then saved with
            // ORDER_CONSTRAINTS_ID null rather than pointing at a deleted record.
            if (!string.IsNullOrEmpty(data.ORDER_CONSTRAINTS_ID))
            {
                DeleteConstraints(new List<string> { data.ORDER_CONSTRAINTS_ID });
                data.ORDER_CONSTRAINTS_ID = null;
            }
            if (!data.ConstraintsDetailEditDTOs.IsEmpty())
            {
                // A fresh id is built from the prefix "OD", the rule id, the module and the line
                // id. It is attached to data only after the constraint exists, so
                // service.EditDetail stores the new link.
                var constraintId = constraintService.GenerateConstraintId("OD", data.DEVICE_TASK_RULE_ID, data.MODULE, data.LINE_ID);
                CreateContraint(constraintId, data.ConstraintsDetailEditDTOs);
                data.ORDER_CONSTRAINTS_ID = constraintId;
            }
            service.EditDetail(data);
            this.Commit();
        }

        /// <summary>
        ///删除 
        /// </summary>
        /// <param name="ids">ID</param>
        /// <returns></returns>
        public List<SyncResult> DeleteAsPossible(List<string> ids)
        {
            var service = Unity.Resolve<DeviceTaskRuleService>();
            List<SyncResult> syncResults = new List<SyncResult>();
            // isOk limits the list to at most one success entry, added on the first id that
            // commits; later successes add nothing. Each failure adds its own entry with the id
            // and the exception message. For ids a, b and c where b throws, the result is [Y,
            // N(b)].
            bool isOk = false;
            foreach (var id in ids)
            {
                try
                {
                    // ProhibitCommit is called again on every pass, so each id runs through its
                    // own Commit. A throw skips Commit for that id, and the loop goes on to the
                    // next one.
                    UnitOfWorkWrap.ProhibitCommit();

                    service.Delete(id);
                    service.DeleteDetail(id);
                    service.DeleteDetailDefault(id);
                    var detailDefaultList = service.GetDetailDefaults(id);
                    if (!detailDefaultList.IsEmpty())
                    {
                        // Null constraint ids are dropped before deletion, because default entries
                        // without a constraint have nothing to remove.
                        DeleteConstraints(detailDefaultList.Select(s => s.CONSTRAINTS_ID).RemoveNull().ToList());
                    }
                    this.Commit();
                    if (!isOk)
                    {
                        syncResults.Add(new SyncResult() { IS_OK = "Y" });
                        isOk = true;
                    }
                }
                catch (Exception ex)
                {
                    syncResults.Add(new SyncResult() { IS_OK = "N", DATA_ID = id, ERROR_MSG = ex.Message });
                }
            }

            return syncResults;
        }

        /// <summary>
        ///删除详情
        /// </summary>
        /// <param name="id">ID</param>
        /// <param name="lineIds">行ID</param>
        /// <returns></returns>
        public List<SyncResult> DeleteDetailAsPossible(string id,List<decimal> lineIds)
        {
            var service = Unity.Resolve<DeviceTaskRuleService>();
            List<SyncResult> syncResults = new List<SyncResult>();
            bool isOk = false;
            foreach (var lineId in lineIds)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();

                    // Here the rule is fixed and the loop runs over its line ids. A failure entry
                    // records the rule id, not the line id.
                    service.DeleteDetail(id, lineId);
                    service.DeleteDetailDefault(id, lineId);//根据物理关系删除默认值
                    var detailDefaultList = service.GetDetailDefaults(id, lineId);
                    if (!detailDefaultList.IsEmpty())
                    {
                        DeleteConstraints(detailDefaultList.Select(s => s.CONSTRAINTS_ID).RemoveNull().ToList());
                    }
                    this.Commit();
                    if (!isOk)
                    {
                        syncResults.Add(new SyncResult() { IS_OK = "Y" });
                        isOk = true;
                    }
                }
                catch (Exception ex)
                {
                    syncResults.Add(new SyncResult() { IS_OK = "N", DATA_ID = id, ERROR_MSG = ex.Message });
                }
            }
            return syncResults;
        }

        /// <summary>
        ///删除指标内容
        /// </summary>
        /// <param name="guIds"></param>
        /// <returns></returns>
        public List<SyncResult> DeleteDetailDefaultAsPossible(List<string> guIds)
        {
            var service = Unity.Resolve<DeviceTaskRuleService>();
            List<SyncResult> syncResults = new List<SyncResult>();
            bool isOk = false;
            foreach (var guId in guIds)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();

                    // The constraint id is read from service.DetailDefault after the delete call,
                    // and a constraint is deleted only when that id is non-empty.
                    service.DeleteDetailDefault(guId);
                    if (!string.IsNullOrEmpty(service.DetailDefault.CONSTRAINTS_ID))
                    {
                        DeleteConstraints(new List<string> { service.DetailDefault.CONSTRAINTS_ID });
                    }
                    this.Commit();
                    if (!isOk)
                    {
                        syncResults.Add(new SyncResult() { IS_OK = "Y" });
                        isOk = true;
                    }
                }
                catch (Exception ex)
                {
                    // Failures here record no item id, only the message.
                    syncResults.Add(new SyncResult() { IS_OK = "N", DATA_ID = null, ERROR_MSG = ex.Message });
                }
            }
            return syncResults;
        }

        void DeleteConstraints(List<string> constraintIds)
        {
            // An empty list returns before ConstraintService is resolved.
            if (constraintIds.IsEmpty()) { return; }
            ConstraintService contraintService = Unity.Resolve<ConstraintService>();
            constraintIds.ForEach(f =>
            {
                // Both the constraint record and its detail rows are removed for each id.
                contraintService.Delete(f);
                contraintService.DeleteDetails(f);

            });
        }

        /// <summary>
        /// 创建指标内容
        /// </summary>
        /// <param name="data">数据</param>
        public void CreateDetailDefault(DeviceTaskRuleDetailDefaultEditDTO data)
        {
            //全局唯一分布式锁
            using var manager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
                "DeviceTaskRuleAddDetailDefault",
                data.DEVICE_TASK_RULE_ID,
                data.LINE_ID,
                FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);
            manager.SetWhId(SCM.WMS7.Service.Common.CommonMethod.GetWhGid(Unity));
            manager.Lock();

            var constraintService = Unity.Resolve<ConstraintService>();
            var service = Unity.Resolve<DeviceTaskRuleService>();
            UnitOfWorkWrap.ProhibitCommit();
            // Init and InitDetail are called before GenerateDetailDefaultMaxLineId, whose result
            // becomes part of the new constraint id.
            service.Init(data.DEVICE_TASK_RULE_ID);//初始化
            service.InitDetail(data.DEVICE_TASK_RULE_ID,data.LINE_ID);
            var detailDefaultLineId = service.GenerateDetailDefaultMaxLineId();
            if (!data.ConstraintsDetailEditDTOs.IsEmpty())
            {
                // The id uses the prefix "DTR" with the rule id, the line id and the newly
                // generated default line id. EditDetailDefault builds the same shape from
                // DETAIL_LINE_ID.
                var constraintId = constraintService.GenerateConstraintId("DTR", data.DEVICE_TASK_RULE_ID, data.LINE_ID, detailDefaultLineId);

                CreateContraint(constraintId, data.ConstraintsDetailEditDTOs);
                data.CONSTRAINTS_ID = constraintId;
            }
            service.CreateDetailDefault(data);
            this.Commit();
        }

        /// <summary>
        /// 编辑指标内容
        /// </summary>
        /// <param name="data">数据</param>
        public void EditDetailDefault(DeviceTaskRuleDetailDefaultEditDTO data)
        {
            var constraintService = Unity.Resolve<ConstraintService>();
            var service = Unity.Resolve<DeviceTaskRuleService>();
            UnitOfWorkWrap.ProhibitCommit();
            // Same replace pattern as EditDetail: remove the old constraint, clear CONSTRAINTS_ID,
            // and set it again only when new details were sent.
            if (!string.IsNullOrEmpty(data.CONSTRAINTS_ID))
            {
                DeleteConstraints(new List<string> { data.CONSTRAINTS_ID });
                data.CONSTRAINTS_ID = null;
            }
            if (!data.ConstraintsDetailEditDTOs.IsEmpty())
            {
                var constraintId = constraintService.GenerateConstraintId("DTR", data.DEVICE_TASK_RULE_ID, data.LINE_ID, data.DETAIL_LINE_ID);
                CreateContraint(constraintId, data.ConstraintsDetailEditDTOs);
                data.CONSTRAINTS_ID = constraintId;
            }
            service.EditDetailDefault(data);
            this.Commit();
        }

        /// <summary>
        /// 创建约束
        /// </summary>
        /// <param name="constraintId"></param>
        /// <param name="constraintsDetails"></param>
        void CreateContraint(string constraintId, List<ConstraintsDetailEditDTO> constraintsDetails)
        {
            // Empty input returns before any header is created, so this method never creates a
            // constraint without details.
            if (constraintsDetails.IsEmpty()) { return; }
            // Every detail is stamped with the id before CreateDetails, so the rows point at the
            // header. That header is built by GeneratedConstraint and created first.
            constraintsDetails.ForEach(f => f.CONSTRAINT_ID = constraintId);
            var constraintService = Unity.Resolve<ConstraintService>();
            var cont = constraintService.GeneratedConstraint(constraintId);
            constraintService.Create(cont);
            constraintService.CreateDetails(constraintsDetails);
        }
    }
}
