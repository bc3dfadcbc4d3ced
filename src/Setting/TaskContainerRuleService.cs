/*
 * Manages task container rule records: paged search, lookup by ID, and create, edit and delete.
 * Each write first checks the DTO's required fields, then Init loads the stored row into the
 * shared rule and ruleId fields, and an existence check decides whether to go on. The DTO is then
 * mapped to the entity, nulls are converted, model data is auto-filled and the unit of work
 * commits. Init must run before either existence check, because both checks read the fields it
 * sets.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.Setting
{
    /// <summary>
    /// 作业容器规则管理
    /// </summary>
    public class TaskContainerRuleService : ITaskContainerRuleService
    {
        IWmsWorkContext unity;
        CrudRepositoryBase repo;
        UnitOfWorkWrap<scmwmsContext> unitOfWork;
        /// <summary>
        /// Created on first use; Create, Edit and Delete all commit through this one unit of work.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> UnitOfWork => unitOfWork ??= new UnitOfWorkWrap<scmwmsContext>();
        BaseService baseService;
        private BaseService BaseService => baseService ??= new BaseService();
        ITaskContainerRuleRepository repository;
        /// <summary>
        /// Set by Init and overwritten on every Create, Edit or Delete call; the existence checks
        /// and the write steps read it.
        /// </summary>
        task_container_rule rule;
        string ruleId;
        List<task_container_rule> rules;
        CacheParterData cacheParterData;

        public TaskContainerRuleService(ITaskContainerRuleRepository repository, CacheTradePartner cacheTradePartner, IWmsWorkContext unity, CrudRepositoryBase repo,
            CacheParterData cacheParterData)
        {
            this.repository = repository;
            this.repo = repo;
            this.cacheParterData = cacheParterData;
            this.unity = unity;
        }

        /// <summary>
        /// 根据条件检索
        /// </summary>
        /// <returns></returns>
        public List<task_container_rule> Search(SearchParameters searchParameters)
        {
            // Materializes the repository's page into a list before returning it.
            return repo.GetByPage<task_container_rule>(searchParameters, "", false).ToList();
        }

        /// <summary>
        /// 根据ID获取
        /// </summary>
        /// <returns></returns>
        public task_container_rule Get(string ruleId)
        {
            return repo.GetByID<task_container_rule>(ruleId);
        }

        //设置默认值
        private void SetDefault(TaskContainerRuleEditDTO rule)
        {
            // A null or empty flag is stored as "N", so a rule is saved inactive unless the caller
            // sets the flag; for example "" becomes "N" and "Y" stays "Y".
            if (string.IsNullOrEmpty(rule.IS_ACTIVE))
            {
                rule.IS_ACTIVE = "N";
            }
        }

        /// <summary>
        /// 初始化一个规则
        /// </summary>
        /// <param name="ruleId"></param>
        public void Init(string ruleId)
        {
            this.ruleId = ruleId;
            // The existence checks treat a null result here as meaning no stored row.
            this.rule = Get(ruleId);
        }

        /// <summary>
        /// 新增一个规则，如已存在则报错
        /// </summary>
        /// <param name="rule"></param>
        public void Create(TaskContainerRuleEditDTO rule)
        {
            CheckReqired(rule);
            Init(rule.TASK_CONTAINER_RULE_ID);
            // Create goes on only when Init found no row with this ID, so duplicate IDs are
            // rejected before any mapping.
            CheckAleadyExist();
            SetDefault(rule);
            // Builds a new entity in place of the null loaded one.
            this.rule = WmsAutoMapper.Mapper.Map<TaskContainerRuleEditDTO, task_container_rule>(rule);
            CommonMethod.ConvertNULL(this.rule, true);
            BaseService.AutoFillModelData(this.rule);
            UnitOfWork.Insert(this.rule, null);
            UnitOfWork.Commit();
        }

        /// <summary>
        /// 编辑一个规则
        /// </summary>
        /// <param name="rule"></param>
        public void Edit(TaskContainerRuleEditDTO rule)
        {
            CheckReqired(rule);
            Init(rule.TASK_CONTAINER_RULE_ID);
            CheckExist();
            SetDefault(rule);
            // Maps the DTO onto the entity that Init loaded, rather than creating a new one.
            WmsAutoMapper.Mapper.Map(rule, this.rule);
            CommonMethod.ConvertNULL(this.rule, true);
            BaseService.AutoFillModelData(this.rule);
            repo.Update(this.rule);
            UnitOfWork.Commit();
        }

        /// <summary>
        /// 删除一个规则，如不存在则报错
        /// </summary>
        /// <param name="ruleId"></param>
        public void Delete(string ruleId)
        {
            // Delete needs only the ID, so the required-field checks are not run.
            Init(ruleId);
            CheckExist();
            UnitOfWork.Delete(rule);
            UnitOfWork.Commit();

        }

        /// <summary>
        /// 检查数据必须
        /// </summary>
        /// <param name="rule"></param>
        private void CheckReqired(TaskContainerRuleEditDTO rule)
        {
            // Fields are checked in this order and the first missing one throws, with its name put
            // into a localized message template.
            if (string.IsNullOrEmpty(rule.TASK_CONTAINER_RULE_ID))
            {
                throw new BusinessException(string.Format("{0}不能为空".R(), "TASK_CONTAINER_RULE_ID".R()));
            }
            if (string.IsNullOrEmpty(rule.TASK_CONTAINER_RULE_NAME))
            {
                throw new BusinessException(string.Format("{0}不能为空".R(), "TASK_CONTAINER_RULE_NAME".R()));
            }
            if (string.IsNullOrEmpty(rule.CONTAINER_CATEGORY))
            {
                throw new BusinessException(string.Format("{0}不能为空".R(), "CONTAINER_CATEGORY".R()));
            }
            // The limit is held as a string, so only its presence is checked here, not its value.
            if (string.IsNullOrEmpty(rule.CONTAINER_TASK_LIMIT))
            {
                throw new BusinessException(string.Format("{0}不能为空".R(), "CONTAINER_TASK_LIMIT".R()));
            }
        }

        /// <summary>
        /// 检查是否已存在
        /// </summary>
        private void CheckExist()
        {
            if (rule == null)
            {
                // The message echoes the requested ID that Init stored.
                throw new BusinessException(string.Format("{0}[{1}]不存在或已删除".R(), "TASK_CONTAINER_RULE_ID".R(), ruleId));
            }
        }

        /// <summary>
        /// The inverse of CheckExist, used only by Create: it throws when Init found a row.
        /// </summary>
        private void CheckAleadyExist()
        {
            if (rule != null)
            {
                throw new BusinessException(string.Format("{0}[{1}]已存在".R(), "TASK_CONTAINER_RULE_ID".R(), ruleId));
            }

        }


    }
}
