/*
 * Serves allocation rules together with the component rows attached to them, combining an
 * allocation rule service and a component service over the unit of work from AppServiceBase. Init
 * points the component service at a rule by giving it the allocation rule type and the rule ID.
 * Its Create, Delete and GetComponent calls take no rule ID, so each method calls Init before
 * them. Writing methods finish with AppServiceCommon.Commit after all their service calls, and
 * Create and Edit also hold a no-wait lock on the rule ID for that whole span.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Setting.AllocateRule;
using Quantum.Framework;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.FunctionStatusProxy;
using System;
using System.Collections.Generic;
using SCM.WMS7.Service.Component;
using SCM.WMS7.DTO.Api.Component;
using SCM.WMS7.DTO.Enum.Component;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit.Component;
using SCM.WMS7.Model.Enums.Component;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.JsonEx;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 分配规则设置
    /// </summary>
    public class AllocateRuleAppService : AppServiceBase
    {
        private IAllocateRuleServiceNew allocateRuleService;
        private IComponentService componentService;
        public AllocateRuleAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork,
            UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap, IAllocateRuleServiceNew allocateRuleService
            , IComponentService componentService) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.allocateRuleService = allocateRuleService;
            this.componentService = componentService;
        }

        public void Create(AllocateRuleComponentDTO request)
        {
            // The lock key is "CreateAllocateRule" plus the rule ID, the same key Edit uses, so a
            // create and an edit of one rule ID compete for one lock. The using block releases the
            // lock after the commit or on an exception.
            var pro = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("CreateAllocateRule", request.Rule.ALLOCATE_RULE_ID, lockCondition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            using (pro)
            {
                // The warehouse ID from the work context is set on the lock before Lock is called.
                pro.SetWhId(CommonMethod.GetWhGid(Unity));
                pro.Lock();

                allocateRuleService.Create(request.Rule);

                componentService.Init(new ComponentRuleDTO() { RuleType = ComponentRuleType.分配规则, RuleId = request.Rule.ALLOCATE_RULE_ID });

                componentService.Create(request.Component);

                AppServiceCommon.Commit(this);
            }
        }

        public void Edit(AllocateRuleComponentDTO request)
        {
            var pro = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("CreateAllocateRule", request.Rule.ALLOCATE_RULE_ID, lockCondition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            using (pro)
            {
                pro.SetWhId(CommonMethod.GetWhGid(Unity));
                pro.Lock();

                allocateRuleService.Edit(request.Rule);

                componentService.Init(new ComponentRuleDTO() { RuleType = ComponentRuleType.分配规则, RuleId = request.Rule.ALLOCATE_RULE_ID });

                // Components are replaced, not merged: the rule's existing components are deleted
                // and the request's list is created fresh.
                componentService.Delete();

                componentService.Create(request.Component);

                AppServiceCommon.Commit(this);
            }
        }

        /// <summary>
        /// One SyncResult is added per ID, in input order. For example, ["R1","R2"] with R2 failing
        /// gives IS_OK "Y" and then IS_OK "N" with the error message. A failure is logged and the
        /// loop goes on. Each successful Delete has already run its own commit before the next ID
        /// is tried.
        /// </summary>
        public List<SyncResult> DeleteAsPossible(List<string> ruleIds)
        {
            var result = new List<SyncResult>();
            foreach (var item in ruleIds)
            {
                try
                {
                    this.Delete(item);
                    result.Add(new SyncResult() { IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message });
                    LogEx.LogInfo("AllocateRuleAppService.DeleteAsPossible:" + ex.JsonSerializer());
                }
            }
            return result;
        }

        /// <summary>
        /// Runs without the lock used by Create and Edit. The rule is deleted first and then its
        /// components, with one commit at the end.
        /// </summary>
        public void Delete(string ruleId)
        {
            allocateRuleService.Delete(ruleId);

            componentService.Init(new ComponentRuleDTO() { RuleType = ComponentRuleType.分配规则, RuleId = ruleId });

            componentService.Delete();

            AppServiceCommon.Commit(this);
        }

        /// <summary>
        /// Enable and Disable change only the rule and leave its components untouched.
        /// </summary>
        public void Enable(string ruleId)
        {
            allocateRuleService.Enable(ruleId);

            AppServiceCommon.Commit(this);
        }

        public void Disable(string ruleId)
        {
            allocateRuleService.Disable(ruleId);

            AppServiceCommon.Commit(this);
        }

        public AllocateRuleComponentDTO Get(string ruleId)
        {
            // Get only reads and never commits. The rule entity is mapped to AllocateRuleEditDTO
            // and returned beside the component data for the same rule ID.
            var rule = allocateRuleService.Get(ruleId);

            componentService.Init(new ComponentRuleDTO() { RuleType = ComponentRuleType.分配规则, RuleId = ruleId });

            var component = componentService.GetComponent();

            var result = new AllocateRuleComponentDTO()
            {
                Rule = WmsAutoMapper.Mapper.Map<AllocateRuleEditDTO>(rule),
                Component = component
            };

            return result;
        }
    }
}
