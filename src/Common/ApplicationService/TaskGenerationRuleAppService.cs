/*
 * Application operations for task generation rules, their detail rows, detail execution rows and
 * data default settings. Create, CreateDetail, EditDetail, CreateDetailDefault, EditDetailDefault,
 * CreateDetailExe and EditDetailExe each take a lock scoped to the current warehouse before
 * writing. Create, Edit and every DeleteAsPossible variant call ProhibitCommit before their writes
 * and ResetCommit before calling this.Commit. Create and Edit pass through GenerateRule, which can
 * delete the rule's stored constraint details, recreate the order and task-source constraint
 * details, and put their ids on the rule. The delete methods handle each id on its own, remove
 * child rows before the parent, and return one SyncResult per id, so one failure does not stop the
 * rest.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using Autofac;
using Nest;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Show;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ProxyService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.AppServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class TaskGenerationRuleAppService : IAppService
    {
        /// <summary>
        /// Work context used to resolve the three domain services in the constructor and to supply
        /// the warehouse id given to every lock.
        /// </summary>
        private Quantum.Framework.IWmsWorkContext unity;

        private Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork;
        public Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> UnitOfWork
        {
            get { return unitOfWork; }
        }
        /// <summary>
        /// Wrapper whose ProhibitCommit, ResetCommit and Reset calls surround the multi-step writes
        /// in this class.
        /// </summary>
        private SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitOfWorkWrap;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public TaskGenerationRuleAppService(Quantum.Framework.IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork, SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
            // These three services are resolved from the work context rather than injected, so
            // construction fails if the context cannot supply one of them.
            this.service = unity.Resolve<SCM.WMS7.Service.IService.ITaskGenerationRuleService>();
            this.constraintService = unity.Resolve<SCM.WMS7.Service.IService.IConstraintService>();
            this.defaultRuleService = unity.Resolve<SCM.WMS7.Service.IService.IDataDefaultRuleService>();
        }
        public SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> UnitOfWorkWrap
        {
            get { return unitOfWorkWrap; }
        }

        private SCM.WMS7.Service.IService.ITaskGenerationRuleService service;

        private SCM.WMS7.Service.IService.IConstraintService constraintService;

        private SCM.WMS7.Service.IService.IDataDefaultRuleService defaultRuleService;

        /// <summary>
        /// Serialises on the TaskGenerationRuleProcessDetail operation and the rule id with
        /// RetryOneTimes, the same key CreateDetail and EditDetail use. Commits are blocked while
        /// constraints are rebuilt and the rule is inserted, then reopened for the single Commit.
        /// Returns whatever service.Create returns.
        /// </summary>
        public string Create(TaskGenerateRuleEditDTO rule, List<ConstraintsDetailEditDTO> orderConstraint, List<ConstraintsDetailEditDTO> sourceConstraint)
        {
            using (QuantumLockManagerProxy quantumLockManager=QuantumLockManagerProxy.GetQuantumLockManager<TaskGenerationRuleOperationDesc>(TaskGenerationRuleOperationDesc.TaskGenerationRuleProcessDetail.ToString(), rule.TASK_GENERATION_RULE_ID,lockCondition: QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                // The warehouse id must be set before Lock so the lock is taken for the current
                // warehouse.
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(unity));
                quantumLockManager.Lock();
                //不让提交改删改查
                UnitOfWorkWrap.ProhibitCommit();
                // All three flags are false here, so GenerateRule always takes the full path:
                // remove any stored constraint details for this rule id, then create new ones from
                // the two lists.
                rule = GenerateRule(rule, orderConstraint, sourceConstraint, default, default, default);
                var result = service.Create(rule);
                UnitOfWorkWrap.ResetCommit();
                this.Commit();
                return result;
            }
        }

        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="rule"></param>
        /// <param name="orderConstraint"></param>
        /// <param name="sourceConstraint"></param>
        public void Edit(TaskGenerateRuleEditDTO rule, List<ConstraintsDetailEditDTO> orderConstraint, List<ConstraintsDetailEditDTO> sourceConstraint, bool isOnlyConstraints, bool isOnlyRule, bool isDeleteConstraint)
        {
            UnitOfWorkWrap.ProhibitCommit();
            rule = GenerateRule(rule, orderConstraint, sourceConstraint, isOnlyConstraints, isOnlyRule, isDeleteConstraint);
            service.Edit(rule);
            UnitOfWorkWrap.ResetCommit();
            this.Commit();
        }
        /// <summary>
        /// 生成规则及约束
        /// </summary>
        /// <param name="rule"></param>
        /// <param name="orderConstraint"></param>
        /// <param name="sourceConstraint"></param>
        /// <returns></returns>
        public TaskGenerateRuleEditDTO GenerateRule(TaskGenerateRuleEditDTO rule, List<ConstraintsDetailEditDTO> orderConstraint, List<ConstraintsDetailEditDTO> sourceConstraint, bool isOnlyConstraints = false, bool isOnlyRule = false, bool isDeleteConstraint = false)
        {
            if (isOnlyRule)
            {
                if (isDeleteConstraint)
                {
                    RemoveConstraint(rule.TASK_GENERATION_RULE_ID);
                }
                return rule;
            }
            if (isOnlyConstraints)
            {
                //只编辑约束  合并其他字段
                var source = service.Get(rule.TASK_GENERATION_RULE_ID);
                // The caller's rule object is replaced with a mapping of the stored row, so any
                // other field edits the caller sent are discarded and only the constraint lists
                // take effect.
                rule = WmsAutoMapper.Mapper.Map<task_generate_rule, TaskGenerateRuleEditDTO>(source);
            }
            var t = GenerateConstraintsDetail(rule, orderConstraint, sourceConstraint);
            // Each id is an empty string when its list was null or empty, so a rule saved with no
            // order constraints gets ORDER_CONSTRAINT_ID = "" rather than keeping an earlier
            // value.
            rule.ORDER_CONSTRAINT_ID = t.Item1;
            rule.TASK_SOURCE_CONSTRAINT_ID = t.Item2;
            return rule;
        }

        /// <summary>
        /// 生成约束
        /// </summary>
        /// <param name="rule"></param>
        /// <param name="orderConstraint"></param>
        /// <param name="sourceConstraint"></param>
        /// <returns></returns>
        private Tuple<string, string> GenerateConstraintsDetail(TaskGenerateRuleEditDTO rule, List<ConstraintsDetailEditDTO> orderConstraint, List<ConstraintsDetailEditDTO> sourceConstraint)
        {
            // RemoveConstraint looks up the stored rule, so during Create, before the rule exists,
            // this does nothing.
            RemoveConstraint(rule.TASK_GENERATION_RULE_ID);//移除相关约束
            //创建约束
            string orderConstraintId =string.Empty;
            string taskSourceConstraintId =string.Empty;
            if (orderConstraint != null && orderConstraint.Any())
            {
                orderConstraintId = constraintService.GenerateConstraintId("TGR-ORD", rule.TASK_GENERATION_RULE_ID);
                foreach (var item in orderConstraint)
                {
                    item.CONSTRAINT_ID = orderConstraintId;
                    // Only order-constraint items get FIELD_TABLE filled, from TABLE_FIELD and the
                    // table resolved from TABLE_NAME_SC; task-source items are saved as given.
                    item.FIELD_TABLE = CommonMethod.GetDBTableName(item.TABLE_FIELD,DDLHelper.GetTableByDtoTableName(item.TABLE_NAME_SC));
                }
                constraintService.CreateDetails(orderConstraint);
            }
            if (sourceConstraint != null && sourceConstraint.Any())
            {
                taskSourceConstraintId = constraintService.GenerateConstraintId("TGR-TSO", rule.TASK_GENERATION_RULE_ID);
                foreach (var item in sourceConstraint)
                {
                    item.CONSTRAINT_ID = taskSourceConstraintId;
                }
                constraintService.CreateDetails(sourceConstraint);
            }
            return new Tuple<string, string>(orderConstraintId, taskSourceConstraintId);
        }
        /// <summary>
        /// 移除相关约束
        /// </summary>
        /// <param name="id"></param>
        private void RemoveConstraint(string id)
        {
            var ruleSource = service.Get(id);
            if (ruleSource == null)
                return;
            //删除详情
            constraintService.DeleteDetails(!string.IsNullOrEmpty(ruleSource.ORDER_CONSTRAINT_ID) ? ruleSource.ORDER_CONSTRAINT_ID : constraintService.GenerateConstraintId("TGR-ORD", ruleSource.TASK_GENERATION_RULE_ID));
            constraintService.DeleteDetails(!string.IsNullOrEmpty(ruleSource.TASK_SOURCE_CONSTRAINT_ID) ? ruleSource.TASK_SOURCE_CONSTRAINT_ID : constraintService.GenerateConstraintId("TGR-TSO", ruleSource.TASK_GENERATION_RULE_ID));
        }

        /// <summary>
        /// 校验结果
        /// </summary>
        /// <param name="ids">主单Guid集合</param>
        /// <returns></returns>
        public List<SyncResult> DeleteAsPossible(List<string> ids)
        {
            List<SyncResult> result = new List<SyncResult>();
            foreach (string id in ids)
            {
                try
                {
                    // Both child lists are read before ProhibitCommit, while the rows still exist;
                    // the deletes that follow work from these in-memory lists.
                    var dataDefaultRuleSource = defaultRuleService.GetDefaultSettings(id);
                    var ruleDetailExeSource = service.GetRuleDetailExes(id);
                    UnitOfWorkWrap.ProhibitCommit();
                    //删除子表
                    foreach (var dataDefaultRule in dataDefaultRuleSource)
                    {
                        defaultRuleService.DeleteDefaultSetting(dataDefaultRule.GUID);
                    }
                    foreach (var ruleDetailExe in ruleDetailExeSource)
                    {
                        service.DeleteDetailExe(ruleDetailExe.GUID);
                    }
                    service.DeleteDetails(id);
                    service.Delete(id);
                    UnitOfWorkWrap.ResetCommit();
                    this.Commit();
                    result.Add(new SyncResult() { IS_OK = "Y" });
                }
                catch (Exception e)
                {
                    // On failure Reset is called on the wrapper instead of ResetCommit, and
                    // nothing from this id is committed by this loop.
                    UnitOfWorkWrap.Reset();
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = e.Message });
                    LogEx.LogInfo("TaskGenerationRuleAppService.DeleteAsPossible:" + e.JsonSerializer());
                }
            }
            return result;
        }

        /// <summary>
        /// 录入详情界面（新增）
        /// </summary>
        /// <param name="detail"></param>
        /// <returns></returns>
        public string CreateDetail(TaskGenerateRuleDetailEditDTO detail)
        {
            using (QuantumLockManagerProxy quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager<TaskGenerationRuleOperationDesc>(TaskGenerationRuleOperationDesc.TaskGenerationRuleProcessDetail.ToString(), detail.TASK_GENERATION_RULE_ID, lockCondition: QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(unity));
                quantumLockManager.Lock();
                return service.CreateDetail(detail);
            }          
        }

        /// <summary>
        /// 详情编辑
        /// </summary>
        /// <param name="detail"></param>
        public void EditDetail(TaskGenerateRuleDetailEditDTO detail)
        {
            // Locks on the parent rule id taken from the detail, not on the detail itself.
            using (QuantumLockManagerProxy quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager<TaskGenerationRuleOperationDesc>(TaskGenerationRuleOperationDesc.TaskGenerationRuleProcessDetail.ToString(), detail.TASK_GENERATION_RULE_ID, lockCondition: QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(unity));
                quantumLockManager.Lock();
                service.EditDetail(detail);
            }          
        }

        /// <summary>
        /// 校验结果
        /// </summary>
        /// <param name="guids">Guid集合</param>
        /// <returns></returns>
        public List<SyncResult> DeleteDetailAsPossible(List<string> guids)
        {
            List<SyncResult> result = new List<SyncResult>();
            foreach (string id in guids)
            {
                try
                {
                    var detail = service.GetDetail(id);
                    var settingSource = defaultRuleService.GetDefaultSettings(detail.DATA_DEFAULT_RULE_ID, (decimal)detail.LINE_ID);
                    var exeSource = service.GetDetailExes(id);
                    UnitOfWorkWrap.ProhibitCommit();
                    //删除子表
                    foreach (var item in settingSource)
                    {
                        defaultRuleService.DeleteDefaultSetting(item.GUID);
                    }
                    foreach (var item in exeSource)
                    {
                        service.DeleteDetailExe(item.GUID);
                    }
                    service.DeleteDetail(id);
                    UnitOfWorkWrap.ResetCommit();
                    this.Commit();
                    result.Add(new SyncResult() { IS_OK = "Y" });
                }
                catch (Exception e)
                {
                    UnitOfWorkWrap.Reset();
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = e.Message });
                    LogEx.LogInfo("TaskGenerationRuleAppService.DeleteDetailAsPossible:" + e.JsonSerializer());
                }
            }
            return result;
        }

        /// <summary>
        /// 数据录入明细页面新增
        /// </summary>
        /// <param name="detailDefault"></param>
        /// <returns></returns>
        public string CreateDetailDefault(DataDefaultRuleSettingEditDTO detailDefault)
        {
            using (QuantumLockManagerProxy quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager<TaskGenerationRuleOperationDesc>(TaskGenerationRuleOperationDesc.DetailDefaultProcess.ToString(), detailDefault.DATA_DEFAULT_RULE_ID, lockCondition: QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(unity));
                quantumLockManager.Lock();
                var list = defaultRuleService.GetDefaultSettings(detailDefault.DATA_DEFAULT_RULE_ID);
                GenerateDataDefaultRuleSettingEditDTO(detailDefault);
                return defaultRuleService.CreateDefaultSetting(detailDefault);
            }
        }

        /// <summary>
        /// Fills FIELD_TABLE and FROM_FIELD_TABLE from each side's field name, its table name and
        /// the table resolved from that table name, so both must be set before create or edit.
        /// </summary>
        private void GenerateDataDefaultRuleSettingEditDTO(DataDefaultRuleSettingEditDTO detailDefault)
        {
            detailDefault.FIELD_TABLE = CommonMethod.GetDBTableName(detailDefault.FIELD_NAME, detailDefault.TABLE_NAME, DDLHelper.GetTableByDtoTableName(detailDefault.TABLE_NAME));
            detailDefault.FROM_FIELD_TABLE = CommonMethod.GetDBTableName(detailDefault.FROM_FIELD_NAME, detailDefault.FROM_TABLE_NAME, DDLHelper.GetTableByDtoTableName(detailDefault.FROM_TABLE_NAME));
        }

        /// <summary>
        /// 编辑DetailDefault
        /// </summary>
        /// <param name="detailDefault"></param>
        public void EditDetailDefault(DataDefaultRuleSettingEditDTO detailDefault)
        {
            using (QuantumLockManagerProxy quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager<TaskGenerationRuleOperationDesc>(TaskGenerationRuleOperationDesc.DetailDefaultProcess.ToString(), null, lockCondition: QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(unity));
                quantumLockManager.Init(detailDefault.DATA_DEFAULT_RULE_ID, detailDefault.LINE_ID, QuantumLockManagerProxy.LockCondition.NoWait);
                quantumLockManager.Lock();
                GenerateDataDefaultRuleSettingEditDTO(detailDefault);
                defaultRuleService.EditDefaultSetting(detailDefault);
            }
        }

        /// <summary>
        /// 校验结果
        /// </summary>
        /// <param name="guids">Guid集合</param>
        /// <returns></returns>
        public List<SyncResult> DeleteDetailDefaultAsPossible(List<string> guids)
        {
            List<SyncResult> result = new List<SyncResult>();
            foreach (string id in guids)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    //删除子表
                    defaultRuleService.DeleteDefaultSetting(id);
                    UnitOfWorkWrap.ResetCommit();
                    this.Commit();
                    result.Add(new SyncResult() { IS_OK = "Y" });
                }
                catch (Exception e)
                {
                    UnitOfWorkWrap.Reset();
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = e.Message });
                    LogEx.LogInfo("TaskGenerationRuleAppService.DeleteDetailDefaultAsPossible:" + e.JsonSerializer());
                }
            }
            return result;
        }

        /// <summary>
        /// 录入detailExe界面（新增）
        /// </summary>
        /// <param name="detailExe"></param>
        /// <returns></returns>
        public string CreateDetailExe(TaskGenerateDetailExcuteEditDTO detailExe)
        {
            using (QuantumLockManagerProxy quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager<TaskGenerationRuleOperationDesc>(TaskGenerationRuleOperationDesc.DetailExeProcess.ToString(), detailExe.TASK_GENERATION_RULE_ID, lockCondition: QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(unity));
                quantumLockManager.Lock();
                return service.CreateDetailExe(detailExe);
            }
        }

        /// <summary>
        /// 详情detailExe编辑
        /// </summary>
        /// <param name="detailExe"></param>
        public void EditDetailExe(TaskGenerateDetailExcuteEditDTO detailExe)
        {
            using (QuantumLockManagerProxy quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager<TaskGenerationRuleOperationDesc>(TaskGenerationRuleOperationDesc.DetailExeProcess.ToString(), detailExe.TASK_GENERATION_RULE_ID, lockCondition: QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(unity));
                quantumLockManager.Lock();
                service.EditDetailExe(detailExe);
            }
        }

        /// <summary>
        /// 校验结果
        /// </summary>
        /// <param name="guids">Guid集合</param>
        /// <returns></returns>
        public List<SyncResult> DeleteDetailExeAsPossible(List<string> guids)
        {
            List<SyncResult> result = new List<SyncResult>();
            foreach (string id in guids)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    //删除子表
                    service.DeleteDetailExe(id);
                    UnitOfWorkWrap.ResetCommit();
                    this.Commit();
                    result.Add(new SyncResult() { IS_OK = "Y" });
                }
                catch (Exception e)
                {
                    UnitOfWorkWrap.Reset();
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = e.Message });
                    LogEx.LogInfo("TaskGenerationRuleAppService.DeleteDetailExeAsPossible:" + e.JsonSerializer());
                }
            }
            return result;
        }
    }
}
