/*
 * Maintains early-warning rules with their details, notices, notice templates and scheduled jobs,
 * and commits once per operation. Each create method takes a lock keyed by an operation name and
 * an id and scoped to the current warehouse, while the edit and delete methods run without one.
 * Rule changes keep the job in step with TIMER_ID and IS_ACTIVE, and detail changes rebuild the
 * detail's constraint. relatedData works as register-then-get: Register(ruleId) must come before
 * Get() returns that rule.
 */
using Quantum.Applications.QuantumLock;
using Quantum.FrameWorkCore.EFEx;
using SCM.Configration.Service.Job;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using System.Collections.Generic;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Rule;
using SCM.WMS7.DTO.Edit;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class EarlyWarningRuleAppService : AppServiceBusinessBase
    {
        private ICacheEarlyWarningRuleRelatedData relatedData;
        private IEarlyWarningRuleService ruleService;

        public EarlyWarningRuleAppService(IWmsWorkContext unity, UnitOfWork<Model.Models.scmwmsContext> unitOfWork, UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap, IEarlyWarningRuleService ruleService, ICacheEarlyWarningRuleRelatedData relatedData) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.ruleService = ruleService;
            this.relatedData = relatedData;
        }

        public void Create(EarlyWarningRuleEditDTO editDTO)
        {
            // The lock name plus rule id makes two creates for the same rule id wait on each
            // other; SetWhId narrows the key to the warehouse and is called before Lock.
            using (var lockKey = QuantumLockManagerProxy.GetQuantumLockManager("CreateEarlyWarningRule", editDTO.EARLY_WARNING_RULE_ID))
            {
                lockKey.SetWhId(CommonMethod.GetWhGid(Unity));
                lockKey.Lock();

                this.ruleService.Create(editDTO);

                // A job is created only when the rule names a timer, and only after the rule
                // itself, so both are covered by the single Commit below while the lock is still
                // held.
                if (!editDTO.TIMER_ID.IsEmpty())
                {
                    GetJobProcessor(editDTO.EARLY_WARNING_RULE_ID, editDTO.TIMER_ID).CreateJob();
                }

                this.Commit();
            }
        }

        public void CreateDetail(EarlyWarningRuleDetailEditDTO editDTO)
        {
            using (var lockKey = QuantumLockManagerProxy.GetQuantumLockManager("CreateEarlyWarningRuleDetail", editDTO.EARLY_WARNING_RULE_ID))
            {
                lockKey.SetWhId(CommonMethod.GetWhGid(Unity));
                lockKey.Lock();

                // Init loads the parent rule so GetDetailNextLineId can number the new line, and
                // the constraint is built before the detail so its id can be stored on the detail.
                this.ruleService.Init(editDTO.EARLY_WARNING_RULE_ID);

                editDTO.CONSTRAINT_ID = this.CreateContraint("EWR", editDTO.CONSTRAINTS, editDTO.EARLY_WARNING_RULE_ID, this.ruleService.GetDetailNextLineId());
                this.ruleService.CreateDetail(editDTO);

                this.Commit();
            }
        }

        public void CreateNotice(EarlyWarningRuleNoticeEditDTO editDTO)
        {
            // Uses the same lock name as CreateDetail, so creating a detail and creating a notice
            // on the same rule wait on each other.
            using (var lockKey = QuantumLockManagerProxy.GetQuantumLockManager("CreateEarlyWarningRuleDetail", editDTO.EARLY_WARNING_RULE_ID))
            {
                lockKey.SetWhId(CommonMethod.GetWhGid(Unity));
                lockKey.Lock();
                this.ruleService.CreateNotice(editDTO);

                this.Commit();
            }
        }

        public void CreateNoticeTemplate(EarlyWarningNoticeTemplateEditDTO editDTO)
        {
            using (var lockKey = QuantumLockManagerProxy.GetQuantumLockManager("CreateEarlyWarningNoticeTemplate", editDTO.NOTICE_TEMPLATE_ID))
            {
                lockKey.SetWhId(CommonMethod.GetWhGid(Unity));
                lockKey.Lock();

                this.ruleService.CreateNoticeTemplate(editDTO);

                this.Commit();
            }
        }

        public void Edit(EarlyWarningRuleEditDTO editDTO)
        {
            // Runs before ruleService.Edit so that EditJobProcessor compares against the stored
            // rule and not the edited one.
            this.EditJobProcessor(editDTO);

            this.ruleService.Edit(editDTO);

            this.Commit();
        }

        public void EditDetail(EarlyWarningRuleDetailEditDTO editDTO)
        {
            // The old constraint is dropped and a new one is built under the same LINE_ID, so the
            // detail keeps its line number.
            this.DeleteConstraint(editDTO.CONSTRAINT_ID);

            editDTO.CONSTRAINT_ID = this.CreateContraint("EWR", editDTO.CONSTRAINTS, editDTO.EARLY_WARNING_RULE_ID, editDTO.LINE_ID);

            this.ruleService.EditDetail(editDTO);

            this.Commit();
        }

        public void EditNotice(EarlyWarningRuleNoticeEditDTO editDTO)
        {
            this.ruleService.EditNotice(editDTO);

            this.Commit();
        }

        public void Delete(List<string> ruleIds)
        {
            foreach (var ruleId in ruleIds)
            {
                // Register selects the rule that Get then returns, and that rule's TIMER_ID
                // decides whether a job must be removed before the rule is deleted.
                this.relatedData.Register(ruleId);
                var rule = this.relatedData.Get();

                if (!rule.TIMER_ID.IsEmpty())
                {
                    GetJobProcessor(ruleId, rule.TIMER_ID).DeleteJob();
                }

                this.ruleService.Delete(ruleId);
            }

            // A single Commit covers the whole batch of rule ids, not one commit per rule.
            this.Commit();
        }

        public void DeleteDetail(List<string> guids)
        {
            foreach (var guid in guids)
            {
                var detail = this.ruleService.GetDetail(guid);
                // The null-conditional passes null to DeleteConstraint when no detail is found for
                // the guid.
                this.DeleteConstraint(detail?.CONSTRAINT_ID);

                this.ruleService.DeleteDetail(guid);
            }

            this.Commit();
        }

        public void DeleteNotice(List<string> guids)
        {
            foreach (var guid in guids)
            {
                this.ruleService.DeleteNotice(guid);
            }

            this.Commit();
        }

        private void EditJobProcessor(EarlyWarningRuleEditDTO data)
        {
            this.relatedData.Register(data.EARLY_WARNING_RULE_ID);
            var rule = this.relatedData.Get();
            // With no stored rule there is nothing to compare against, so no job is touched.
            if (rule == null) return;

            // Example: the stored rule has TIMER_ID "T1" and is active "Y", and the incoming one
            // has "T2" and "N". The T1 job is deleted and a T2 job is created, and because
            // IS_ACTIVE also changed, the T2 job is then paused below.
            if (rule.TIMER_ID != data.TIMER_ID)
            {
                //删除原跑批
                if (!rule.TIMER_ID.IsEmpty())
                {
                    GetJobProcessor(rule.EARLY_WARNING_RULE_ID, rule.TIMER_ID).DeleteJob();
                }

                //新增跑批
                if (!data.TIMER_ID.IsEmpty())
                {
                    GetJobProcessor(data.EARLY_WARNING_RULE_ID, data.TIMER_ID).CreateJob();
                }
            }
            // Activity is applied only when the incoming rule has a timer; any IS_ACTIVE value
            // other than "Y" pauses the job.
            if (!data.TIMER_ID.IsEmpty() && rule.IS_ACTIVE != data.IS_ACTIVE)
            {
                var service = GetJobProcessor(data.EARLY_WARNING_RULE_ID, data.TIMER_ID);
                if (data.IS_ACTIVE == "Y")
                {
                    service.StartJob();
                }
                else
                {
                    service.PauseJob();
                }
            }
        }
    }
}
