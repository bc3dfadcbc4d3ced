/*
 * Application-service entry points for early-warning rules. Each create, edit and delete method
 * hands the row changes to the injected rule service and then commits the unit of work through
 * AppServiceCommon.Commit. Rules with a TIMER_ID also get a scheduled job, built by
 * GetJobProcessor, which is created, deleted, started or paused as the rule's timer and active
 * flag change. Analysis, Process and Notice run the three processing stages for one rule, each
 * under a warehouse-scoped lock, resolving a processor from the container and calling Init with
 * the rule id before Execute. The related-data cache is read by registering a rule id and then
 * calling Get.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using Quantum.Applications;
using Quantum.Applications.QuantumLock;
using Quantum.Applications.QuantumLock.QuantumLockImpl;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Processor;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Rule;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Rule.Job;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 预警规则AppService实现类
    /// </summary>
    public class EarlyWarningRuleAppService : AppServiceBusinessBase
    {
        /// <summary>
        /// Cache of a rule's stored data; a rule id must be registered before Get, and Delete and
        /// EditJobProcessor read the stored TIMER_ID and IS_ACTIVE through it to compare with
        /// incoming values.
        /// </summary>
        private ICacheEarlyWarningRuleRelatedData relatedData;
        private IEarlyWarningRuleService ruleService;

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="unity">容器</param>
        /// <param name="unitOfWork">工作单元（EF）</param>
        /// <param name="unitOfWorkWrap">工作单元包装器</param>
        /// <param name="ruleService">预警规则Service</param>
        /// <param name="relatedData">预警规则相关数据缓存</param>
        public EarlyWarningRuleAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap, IEarlyWarningRuleService ruleService, ICacheEarlyWarningRuleRelatedData relatedData) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.ruleService = ruleService;
            this.relatedData = relatedData;
        }

        /// <summary>
        /// 创建预警规则
        /// </summary>
        /// <param name="editDTO">预警规则编辑DTO</param>
        public void Create(EarlyWarningRuleEditDTO editDTO)
        {
            // The lock is keyed by operation name plus rule id and scoped to the current
            // warehouse; the using declaration releases it when the method returns, after the
            // commit.
            using var locker = QuantumLockManagerProxy.GetQuantumLockManager("CreateEarlyWarningRule", editDTO.EARLY_WARNING_RULE_ID);
            locker.SetWhId(Unity.GetWhGid());
            locker.Lock();

            //创建预警规则
            ruleService.Create(editDTO);

            //生成迅时预警作业数据
            if (!editDTO.TIMER_ID.IsEmpty())
            {
                // Only rules with a timer get a job; an empty TIMER_ID leaves the rule
                // unscheduled.
                GetJobProcessor(editDTO.EARLY_WARNING_RULE_ID, editDTO.TIMER_ID).CreateJob();
            }

            AppServiceCommon.Commit(this);
        }

        /// <summary>
        /// 创建预警规则明细
        /// </summary>
        /// <param name="editDTO">预警规则明细编辑DTO</param>
        public void CreateDetail(EarlyWarningRuleDetailEditDTO editDTO)
        {
            using var locker = QuantumLockManagerProxy.GetQuantumLockManager("CreateEarlyWarningRuleDetail", editDTO.EARLY_WARNING_RULE_ID);
            locker.SetWhId(Unity.GetWhGid());
            locker.Lock();

            //初始化序号，创建约束
            ruleService.Init(editDTO.EARLY_WARNING_RULE_ID);
            // Init must run before GetDetailNextLineId so the next line number is taken for this
            // rule; that line id feeds the constraint key, and the returned constraint id is
            // stored on the DTO before CreateDetail writes it.
            editDTO.CONSTRAINT_ID = CreateContraint("EWR", editDTO.CONSTRAINTS, editDTO.EARLY_WARNING_RULE_ID, ruleService.GetDetailNextLineId());

            //创建预警规则明细
            ruleService.CreateDetail(editDTO);

            AppServiceCommon.Commit(this);
        }

        /// <summary>
        /// 创建通知用户
        /// </summary>
        /// <param name="editDTO">预警规则通知用户编辑DTO</param>
        public void CreateNotice(EarlyWarningRuleNoticeEditDTO editDTO)
        {
            using var locker = QuantumLockManagerProxy.GetQuantumLockManager("CreateEarlyWarningRuleDetail", editDTO.EARLY_WARNING_RULE_ID);
            locker.SetWhId(Unity.GetWhGid());
            locker.Lock();

            ruleService.CreateNotice(editDTO);

            AppServiceCommon.Commit(this);
        }

        /// <summary>
        /// 创建通知模板
        /// </summary>
        /// <param name="editDTO">预警通知模板编辑DTO</param>
        public void CreateNoticeTemplate(EarlyWarningNoticeTemplateEditDTO editDTO)
        {
            // Notice templates are locked by template id rather than by rule id.
            using var locker = QuantumLockManagerProxy.GetQuantumLockManager("CreateEarlyWarningNoticeTemplate", editDTO.NOTICE_TEMPLATE_ID);
            locker.SetWhId(Unity.GetWhGid());
            locker.Lock();

            ruleService.CreateNoticeTemplate(editDTO);

            AppServiceCommon.Commit(this);
        }

        /// <summary>
        /// 编辑预警规则
        /// </summary>
        /// <param name="editDTO">预警规则编辑DTO</param>
        public void Edit(EarlyWarningRuleEditDTO editDTO)
        {
            // Job changes run first, comparing the stored rule from the cache with the DTO before
            // ruleService.Edit saves the new values.
            EditJobProcessor(editDTO);

            ruleService.Edit(editDTO);

            //提交当前工作
            AppServiceCommon.Commit(this);
        }

        /// <summary>
        /// 编辑预警规则明细
        /// </summary>
        /// <param name="editDTO">预警规则明细编辑DTO</param>
        public void EditDetail(EarlyWarningRuleDetailEditDTO editDTO)
        {
            // The old constraint is removed and a new one built from CONSTRAINTS, keyed by the
            // existing LINE_ID; the DTO then carries the new constraint id into EditDetail. The
            // edit methods take no lock, unlike the create methods.
            DeleteConstraint(editDTO.CONSTRAINT_ID);
            editDTO.CONSTRAINT_ID = CreateContraint("EWR", editDTO.CONSTRAINTS, editDTO.EARLY_WARNING_RULE_ID, editDTO.LINE_ID);

            ruleService.EditDetail(editDTO);

            AppServiceCommon.Commit(this);
        }

        /// <summary>
        /// 编辑通知用户
        /// </summary>
        /// <param name="editDTO">预警规则通知用户编辑DTO</param>
        public void EditNotice(EarlyWarningRuleNoticeEditDTO editDTO)
        {
            ruleService.EditNotice(editDTO);

            AppServiceCommon.Commit(this);
        }

        /// <summary>
        /// 删除预警规则
        /// </summary>
        /// <param name="ruleIds">预警规则Guid集合</param>
        public void Delete(List<string> ruleIds)
        {
            // Rules are handled in turn within one unit of work; the single Commit after the loop
            // persists all the deletions together.
            foreach (var id in ruleIds)
            {
                // Register must come before Get so the cache returns this rule's data, including
                // its TIMER_ID.
                relatedData.Register(id);
                var data = relatedData.Get();

                //删除预警规则时如果已配置作业调度，则同时删除作业调度
                if (!data.TIMER_ID.IsEmpty())
                {
                    GetJobProcessor(id, data.TIMER_ID).DeleteJob();
                }

                ruleService.Delete(id);
            }

            AppServiceCommon.Commit(this);
        }

        /// <summary>
        /// 删除预警规则明细
        /// </summary>
        /// <param name="guids">预警规则明细Guid集合</param>
        public void DeleteDetail(List<string> guids)
        {
            foreach (var item in guids)
            {
                var ruleDetail = ruleService.GetDetail(item);
                // A detail that is not found yields a null CONSTRAINT_ID through the ?. operator,
                // which is still passed to DeleteConstraint before DeleteDetail runs for the same
                // guid.
                DeleteConstraint(ruleDetail?.CONSTRAINT_ID);

                ruleService.DeleteDetail(item);
            }

            AppServiceCommon.Commit(this);
        }

        /// <summary>
        /// 删除通知用户
        /// </summary>
        /// <param name="guids">预警规则通知用户Guid集合</param>
        public void DeleteNotice(List<string> guids)
        {
            foreach (var item in guids)
            {
                ruleService.DeleteNotice(item);
            }

            AppServiceCommon.Commit(this);
        }

        /// <summary>
        /// 分析 - 上层调用方必须统一位【工作单元提交后】再调用发消息日志
        /// </summary>
        /// <param name="ruleId">预警规则Guid</param>
        public void Analysis(string ruleId)
        {
            // Analysis, Process and Notice are separate steps with separate locks; Analysis
            // commits its results and only then starts sending the event log.
            using var locker = QuantumLockManagerProxy.GetQuantumLockManager("EarlyWarningAnalysis", ruleId);
            locker.SetWhId(unity.GetWhGid());
            locker.Lock();

            //预警规则分析
            var processor = unity.Resolve<IEarlyWarningAnalysisProcessor>();
            processor.Init(ruleId);
            processor.Execute();

            // The callback given to Commit sends the event log on a background task with its own
            // warehouse-scoped context, resolving MessageTool from that task's container rather
            // than from this service's.
            AppServiceCommon.Commit(this, () =>
            {
                //发送预警事件日志
                new TaskContextWithWh(unity).RunAsync(taskUnity => taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity));
            });
        }

        /// <summary>
        /// 处理
        /// </summary>
        /// <param name="ruleId">预警规则Guid</param>
        public void Process(string ruleId)
        {
            using var locker = QuantumLockManagerProxy.GetQuantumLockManager("EarlyWarningProcess", ruleId);
            locker.SetWhId(unity.GetWhGid());
            locker.Lock();

            //预警规则处理
            var processor = unity.Resolve<IEarlyWarningProcessor>();
            processor.Init(ruleId);
            processor.Execute();

            //必须提交，避免后面通知时丢失
            AppServiceCommon.Commit(this);
        }

        /// <summary>
        /// 通知 - 无需提交
        /// </summary>
        /// <param name="ruleId">预警规则Guid</param>
        public void Notice(string ruleId)
        {
            // This lock key has no rule id, so notice runs in one warehouse take the same lock
            // whatever rule they are for; no Commit follows Execute.
            using var locker = QuantumLockManagerProxy.GetQuantumLockManager("EarlyWarningNotice");
            locker.SetWhId(unity.GetWhGid());
            locker.Lock();

            //预警通知处理
            var processor = unity.Resolve<IEarlyWarningNoticeProcessor>();
            processor.Init(ruleId);
            processor.Execute();
        }

        #region 作业调度

        /// <summary>
        /// 获取作业调度处理器
        /// </summary>
        /// <param name="ruleId">预警规则Guid</param>
        /// <param name="timerId">作业调度编号</param>
        private Configration.Service.Job.IJobProcessorService GetJobProcessor(string ruleId, string timerId)
        {
            // The data processor is initialized with the rule and timer ids and handed to the job
            // processor, so the CreateJob, DeleteJob, StartJob and PauseJob calls in this class
            // act on that rule's job.
            var dataProcessor = unity.Resolve<GenerateEarlyWarningJobDataProcessor>();
            dataProcessor.Init(ruleId, timerId);

            var processor = unity.Resolve<Configration.Service.Job.IJobProcessorService>();
            processor.SetGenerateProcessor(dataProcessor);

            return processor;
        }

        /// <summary>
        /// 编辑预警规则时对作业调度的处理
        /// </summary>
        /// <param name="data">预警规则编辑DTO</param>
        private void EditJobProcessor(EarlyWarningRuleEditDTO data)
        {
            relatedData.Register(data.EARLY_WARNING_RULE_ID);
            var rule = relatedData.Get();
            // A rule with no cached data gets no job changes; Edit still goes on to save it.
            if (null == rule)
            {
                return;
            }

            //作业调度编号不同，表示可能发生调整，所以要删除当前作业，如果是重新配置作业编号，则新增作业
            if (rule.TIMER_ID != data.TIMER_ID)
            {
                // Example: stored T1 and new T2 deletes T1's job and creates T2's; stored empty
                // and new T1 only creates; stored T1 and new empty only deletes.
                if (!rule.TIMER_ID.IsEmpty())
                {
                    GetJobProcessor(rule.EARLY_WARNING_RULE_ID, rule.TIMER_ID).DeleteJob();
                }
                if (!data.TIMER_ID.IsEmpty())
                {
                    GetJobProcessor(data.EARLY_WARNING_RULE_ID, data.TIMER_ID).CreateJob();
                }
            }

            //有效状态发生变化时，对应作业调度的处理
            if (!data.TIMER_ID.IsEmpty() && rule.IS_ACTIVE != data.IS_ACTIVE)
            {
                // This runs after the timer switch, so a job just created for a new TIMER_ID can
                // also be started or paused in the same edit; IS_ACTIVE "Y" starts it and any
                // other value pauses it, and nothing happens when the new TIMER_ID is empty.
                var jobProcessor = GetJobProcessor(data.EARLY_WARNING_RULE_ID, data.TIMER_ID);
                if (data.IS_ACTIVE == "Y")
                {
                    jobProcessor.StartJob();
                }
                else
                {
                    jobProcessor.PauseJob();
                }
            }
        }
        #endregion
    }
}
