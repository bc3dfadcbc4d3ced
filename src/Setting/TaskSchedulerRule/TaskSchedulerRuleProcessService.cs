/*
 * Maintains task scheduler rules and their detail rows: it validates, creates, edits and deletes
 * both, reads them by id or page, and reorders details by execution sequence. Write paths call
 * Init to register the rule id with ruleRelatedData. They then read the header through GetOrder
 * and the details through GetDetails, so existence checks, line numbering and detail lookups all
 * work on the registered rule. The plain getters and Search methods query the repositories
 * directly and ignore the registered rule. New detail rows get a fresh GUID and the next line
 * number, and failures surface as BusinessException.
 */
using Dapper;
using Quantum.Contract;
using Quantum.ContractObject;
using Quantum.Framework;
using Quantum.Framework.BaseClass.Service;
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO.Common.Define;
using SCM.WMS7.DTO.Common.OperationType;
using SCM.WMS7.DTO.Common.Result;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Cache.Rule;
using SCM.WMS7.Service.Common.CacheDefine;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Helper;
using SCM.WMS7.Service.Common.Repository;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Setting.LanguageConfigration;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
namespace SCM.WMS7.Service.Setting.TaskSchedulerRule
{
    public class TaskSchedulerRuleProcessService : ITaskSchedulerRuleProcessService
    {
        private ITaskSchedulerRuleRepository repository;
        /// <summary>
        /// Used only by SearchStrategy.
        /// </summary>
        private ITaskSchedulerRuleStrategyRepository strategyRepository;
        /// <summary>
        /// Shared registered-rule state: Init sets it, and every existence check, detail lookup and
        /// line-number calculation reads from it.
        /// </summary>
        private ITaskSchedulerRuleRelatedData ruleRelatedData;
        private ITaskSchedulerRuleDetailRepository detailRepository;

        /// <summary>
        /// Uses IsNullOrWhiteSpace, so strings made only of spaces are rejected too; fields are
        /// checked as id, name, issue mode, then group, and the first blank one raises the error.
        /// </summary>
        private void CheckRequired(TaskSchedulerRuleEditDTO entity)
        {
            if (string.IsNullOrWhiteSpace(entity.TASK_SCHEDULER_RULE_ID))
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("[{0}],不能为空"), nameof(entity.TASK_SCHEDULER_RULE_ID)));
            if (string.IsNullOrWhiteSpace(entity.TASK_SCHEDULER_RULE_NAME))
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("[{0}],不能为空"), nameof(entity.TASK_SCHEDULER_RULE_NAME)));
            if (string.IsNullOrWhiteSpace(entity.TASK_ISSUED_MODE))
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("[{0}],不能为空"), nameof(entity.TASK_ISSUED_MODE)));
            if (string.IsNullOrWhiteSpace(entity.TASK_GROUP))
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("[{0}],不能为空"), nameof(entity.TASK_GROUP)));
        }

        /// <summary>
        /// Detail DTOs must name their rule, scheduler and setting; the field name is passed
        /// through C.R before being placed in the message.
        /// </summary>
        private void CheckRequired(TaskSchedulerRuleDetailEditDTO entity)
        {
            if (string.IsNullOrWhiteSpace(entity.TASK_SCHEDULER_RULE_ID))
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("[{0}],不能为空"), Quantum.FrameWorkCore.WebUI.C.R(nameof(entity.TASK_SCHEDULER_RULE_ID))));
            if (string.IsNullOrWhiteSpace(entity.SCHEDULER_NAME))
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("[{0}],不能为空"), Quantum.FrameWorkCore.WebUI.C.R(nameof(entity.SCHEDULER_NAME))));
            if (string.IsNullOrWhiteSpace(entity.SCHEDULER_SETTING))
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("[{0}],不能为空"), Quantum.FrameWorkCore.WebUI.C.R(nameof(entity.SCHEDULER_SETTING))));
        }

        private void CheckAlreadyExists()
        {
            if (ruleRelatedData.GetOrder() != null)
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("任务调度规则:[{0}],已存在"), ruleRelatedData.RuleId));
        }
        private void CheckExists()
        {
            if (ruleRelatedData.GetOrder() == null)
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("任务调度规则:[{0}],不存在或已删除"), ruleRelatedData.RuleId));
        }
        /// <summary>
        /// Searches only the registered rule's details, so Init must already have run for the rule
        /// the detail belongs to.
        /// </summary>
        private void CheckDetailExists(string guid)
        {
            //判断是否存在Detail
            var detail = ruleRelatedData.GetDetails().FirstOrDefault(f => f.GUID == guid);
            if (detail == null)
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("任务调度规则:[{0}],明细:[{1}]不存在或已删除"), ruleRelatedData.RuleId, guid));
        }

        public TaskSchedulerRuleProcessService(ITaskSchedulerRuleRepository repository, ITaskSchedulerRuleDetailRepository detailRepository, ITaskSchedulerRuleRelatedData ruleRelatedData, ITaskSchedulerRuleStrategyRepository strategyRepository)
        {
            this.repository = repository;
            this.detailRepository = detailRepository;
            this.ruleRelatedData = ruleRelatedData;
            this.strategyRepository = strategyRepository;
        }

        public void Init(string taskSchedulerRuleId)
        {
            ruleRelatedData.Register(taskSchedulerRuleId);
        }

        /// <summary>
        /// Reads straight from the repository, independent of any id registered by Init.
        /// </summary>
        public task_scheduler_rule Get(string id)
        {
            return repository.GetByID(id);
        }

        public task_scheduler_rule_detail GetDetail(string guid)
        {
            return detailRepository.GetByID(guid);
        }

        public List<task_scheduler_rule_detail> GetDetails(string id)
        {
            return detailRepository.GetByQuery(a => a.TASK_SCHEDULER_RULE_ID == id, false);
        }

        public List<task_scheduler_rule> Search(SearchParameters searchParameters)
        {
            return repository.GetByPage(searchParameters, false);
        }

        public List<task_scheduler_rule_strategy> SearchStrategy(SearchParameters searchParameters)
        {
            return strategyRepository.GetByPage(searchParameters, false);
        }

        public List<task_scheduler_rule_detail> SearchDetail(SearchParameters searchParameters)
        {
            return detailRepository.GetByPage(searchParameters, false);
        }

        /// <summary>
        /// Returns the new rule's id, taken from the mapped model.
        /// </summary>
        public string Create(TaskSchedulerRuleEditDTO entity)
        {
            CheckRequired(entity);
            Init(entity.TASK_SCHEDULER_RULE_ID);
            CheckAlreadyExists();
            SetDefault(entity);
            // Mapping onto a fresh entity means the new row holds only the values the mapping
            // sets.
            var model = WmsAutoMapper.Mapper.Map<TaskSchedulerRuleEditDTO, task_scheduler_rule>(entity, new task_scheduler_rule());
            repository.Insert(model);
            return model.TASK_SCHEDULER_RULE_ID;
        }

        public void Edit(TaskSchedulerRuleEditDTO entity)
        {
            CheckRequired(entity);
            Init(entity.TASK_SCHEDULER_RULE_ID);
            CheckExists();
            SetDefault(entity);
            // Maps onto the header GetOrder returned, so fields the mapping leaves untouched keep
            // their stored values.
            var model = WmsAutoMapper.Mapper.Map<TaskSchedulerRuleEditDTO, task_scheduler_rule>(entity, ruleRelatedData.GetOrder());
            repository.Update(model);
        }

        private void SetDefault(TaskSchedulerRuleEditDTO entity)
        {
            entity.IS_ACTIVE = entity.IS_ACTIVE.ToEmptyConvert();
        }

        /// <summary>
        /// Deletes only the header row through the repository; this method does not touch its
        /// details.
        /// </summary>
        public void Delete(string id)
        {
            Init(id);
            CheckExists();
            repository.Delete(ruleRelatedData.GetOrder());
        }

        public string CreateDetail(TaskSchedulerRuleDetailEditDTO entity)
        {
            CheckRequired(entity);

            Init(entity.TASK_SCHEDULER_RULE_ID);
            CheckExists();
            SetDefault(entity);
            var model = WmsAutoMapper.Mapper.Map<TaskSchedulerRuleDetailEditDTO, task_scheduler_rule_detail>(entity, new task_scheduler_rule_detail());
            // GUID and LINE_ID are assigned after mapping, so any values the DTO carried for them
            // are overwritten.
            model.GUID = CommonMethod.GenerateGUID();
            model.LINE_ID = GenerateMaxLineId();
            detailRepository.Insert(model);
            return model.GUID;
        }

        public void EditDetail(TaskSchedulerRuleDetailEditDTO entity)
        {
            CheckRequired(entity);
            Init(entity.TASK_SCHEDULER_RULE_ID);
            CheckExists();
            CheckDetailExists(entity.GUID);
            SetDefault(entity);
            // Looks the detail up again now that it is known to exist, and maps the DTO onto that
            // object in place.
            var detail = ruleRelatedData.GetDetails().FirstOrDefault(f => f.GUID == entity.GUID);
            var model = WmsAutoMapper.Mapper.Map<TaskSchedulerRuleDetailEditDTO, task_scheduler_rule_detail>(entity, detail);
            detailRepository.Update(model);
        }

        public void DeleteDetail(string id, string guid)
        {
            Init(id);
            CheckExists();
            CheckDetailExists(guid);

            //先获取在删除
            var detail = ruleRelatedData.GetDetails().FirstOrDefault(f => f.GUID == guid);
            detailRepository.Delete(detail);
        }

        private void SetDefault(TaskSchedulerRuleDetailEditDTO entity)
        {
            // A null or empty flag becomes "Y", so details default to active; any other value goes
            // through ToEmptyConvert.
            entity.IS_ACTIVE = string.IsNullOrEmpty(entity.IS_ACTIVE) ? "Y" : entity.IS_ACTIVE.ToEmptyConvert();
        }

        /// <summary>
        /// Public, but it relies on a rule already being registered through Init, since it reads
        /// the registered details.
        /// </summary>
        public decimal GenerateMaxLineId()
        {
            var maxdetailLineId = GetDetailMaxLineId();
            return maxdetailLineId + 1;
        }

        private decimal GetDetailMaxLineId()
        {
            return ruleRelatedData.GetDetails().Select(s => s.LINE_ID).OrderByDescending(o => o).FirstOrDefault();
        }

        /// <summary>
        /// Does not call Init, so the caller must register the rule first, and each DTO's GUID must
        /// belong to that rule.
        /// </summary>
        public void AdjustProcessExecuteSeqNo(List<TaskSchedulerRuleDetailEditDTO> rules)
        {
            CheckExists();
            foreach (var rule in rules)
            {
                // Checked item by item, so an unknown GUID throws only after the earlier items
                // have already been passed to Update.
                CheckDetailExists(rule.GUID);
                var detail = ruleRelatedData.GetDetails().FirstOrDefault(f => f.GUID == rule.GUID);
                // Only EXECUTE_SEQ_NO is copied from the DTO; its other fields are ignored.
                detail.EXECUTE_SEQ_NO = rule.EXECUTE_SEQ_NO;
                detailRepository.Update(detail);
            }
        }
    }
}
