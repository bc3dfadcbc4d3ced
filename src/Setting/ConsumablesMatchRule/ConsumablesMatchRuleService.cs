/*
 * Keeps consumables match rules as a three-level structure: a rule header, detail lines under it,
 * and setting lines that each point to a detail through DETAIL_GUID. Every write method first
 * checks required fields, then calls Init with the rule id so that relatedData answers GetOrder,
 * GetDetails and GetSettings for that rule. It then runs existence checks against those answers,
 * maps the DTO onto an entity, writes it through the matching repository and ends with one Commit.
 * Line numbers for new details and settings come from the highest number relatedData already
 * holds. Get and Search read the repositories directly and need no Init.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache.Rule;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Repository;
using System;
using System.Linq;

namespace SCM.WMS7.Service.Setting.ConsumablesMatchRule
{
    /// <summary>
    /// 耗材匹配规则服务
    /// </summary>
    public class ConsumablesMatchRuleService : IConsumablesMatchRuleService
    {
        /// <summary>
        /// Used only for lookups against sku and sku_rule; all writes go through the three typed
        /// repositories.
        /// </summary>
        private CrudRepositoryBase repo;
        private IConsumablesMatchRuleRepository repository;
        /// <summary>
        /// Scoped to one rule id by Register; every Check method and both line-number helpers read
        /// from it, so Init must run before them.
        /// </summary>
        private IConsumablesMatchRuleRelatedData relatedData;
        /// <summary>
        /// Each public write ends with a single Commit on this, so deleting a rule together with
        /// its details and settings is saved in one step.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        private IConsumablesMatchRuleDetailRepository detailRepository;
        private IConsumablesMatchRuleSettingRepository settingRepository;

        /// <summary>
        /// Whitespace-only values count as missing. This runs before Init, so bad input throws
        /// before any lookup is made.
        /// </summary>
        private void CheckRequired(ConsumablesMatchRuleEditDTO entity)
        {
            if (string.IsNullOrWhiteSpace(entity.CONSUMABLES_MATCH_RULE_ID))
            {
                throw new BusinessException(string.Format(C.R("[{0}],不能为空"), "CONSUMABLES_MATCH_RULE_ID"));
            }
            if (string.IsNullOrWhiteSpace(entity.CONSUMABLES_MATCH_RULE_NAME))
            {
                throw new BusinessException(string.Format(C.R("[{0}],不能为空"), "CONSUMABLES_MATCH_RULE_NAME"));
            }
        }

        private void CheckRequired(ConsumablesMatchRuleDetailEditDTO entity)
        {
            if (string.IsNullOrWhiteSpace(entity.CONSUMABLES_MATCH_RULE_ID))
            {
                throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("CONSUMABLES_MATCH_RULE_ID")));
            }
            if (string.IsNullOrWhiteSpace(entity.CONSUMABLES_REGIRST_PROCESS))
            {
                throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("CONSUMABLES_REGIRST_PROCESS")));
            }
            if (string.IsNullOrWhiteSpace(entity.CONSUMABLES_REGIRST_TYPE))
            {
                throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("CONSUMABLES_REGIRST_TYPE")));
            }
        }

        private void CheckRequired(ConsumablesMatchRuleSettingEditDTO entity)
        {
            if (string.IsNullOrWhiteSpace(entity.CONSUMABLES_MATCH_RULE_ID))
            {
                throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("CONSUMABLES_MATCH_RULE_ID")));
            }
            if (string.IsNullOrWhiteSpace(entity.CONSUMABLES_ID))
            {
                throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("CONSUMABLES_ID")));
            }
            if (string.IsNullOrWhiteSpace(entity.CONSUMABLES_MATCH_TYPE))
            {
                throw new BusinessException(string.Format(C.R("[{0}],不能为空"), C.R("CONSUMABLES_MATCH_TYPE")));
            }
            // Null and zero are both refused: a count of 0 fails, a count of 1 passes.
            if (!entity.CONSUMABLES_COUNT.HasValue || entity.CONSUMABLES_COUNT <= 0)
            {
                throw new BusinessException(string.Format(C.R("[{0}],必须大于0"), C.R("CONSUMABLES_COUNT")));
            }
        }

        /// <summary>
        /// Used only by Create, where the rule id must not exist yet; needs Init to have registered
        /// the id first.
        /// </summary>
        private void CheckAlreadyExists()
        {
            if (relatedData.GetOrder() != null)
            {
                throw new BusinessException(string.Format(C.R("耗材匹配规则:[{0}],已存在"), relatedData.RuleId));
            }
        }

        private void CheckExists()
        {
            if (relatedData.GetOrder() == null)
            {
                throw new BusinessException(string.Format(C.R("耗材匹配规则:[{0}],不存在或已删除"), relatedData.RuleId));
            }
        }

        /// <summary>
        /// Searches only the details loaded for the registered rule, so a guid that belongs to
        /// another rule fails here too.
        /// </summary>
        private void CheckDetailExists(string guid)
        {
            if (relatedData.GetDetails().FirstOrDefault(f => f.GUID == guid) == null)
            {
                throw new BusinessException(string.Format(C.R("耗材匹配规则:[{0}],明细:[{1}]不存在或已删除"), relatedData.RuleId, guid));
            }
        }

        private void CheckSettingExists(string guid)
        {
            if (relatedData.GetSettings().FirstOrDefault(f => f.GUID == guid) == null)
            {
                throw new BusinessException(string.Format(C.R("耗材匹配规则:[{0}],设置:[{1}]不存在或已删除"), relatedData.RuleId, guid));
            }
        }

        /// <summary>
        /// The consumable id must match a sku_rule row whose IS_CONSUMABLES is "Y"; any other flag
        /// value, or no row at all, is refused.
        /// </summary>
        private void CheckIsConsumables(ConsumablesMatchRuleSettingEditDTO entity)
        {
            var exists = repo.GetQueryableByQuery<sku_rule>(a => a.SKU_ID == entity.CONSUMABLES_ID && a.IS_CONSUMABLES == "Y").Any();
            if (!exists)
            {
                throw new BusinessException(string.Format(C.R("耗材匹配规则:[{0}],货品代码:[{1}]不属于耗材"), relatedData.RuleId, entity.CONSUMABLES_ID));
            }
        }

        public ConsumablesMatchRuleService(CrudRepositoryBase repo,
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap,
            IConsumablesMatchRuleRepository repository,
            IConsumablesMatchRuleDetailRepository detailRepository,
            IConsumablesMatchRuleSettingRepository settingRepository,
            IConsumablesMatchRuleRelatedData relatedData)
        {
            this.repo = repo;
            this.unitOfWorkWrap = unitOfWorkWrap;
            this.repository = repository;
            this.detailRepository = detailRepository;
            this.settingRepository = settingRepository;

            this.relatedData = relatedData;
        }

        /// <summary>
        /// Points relatedData at the given rule id; the checks and line-number helpers called
        /// afterwards read that rule.
        /// </summary>
        public void Init(string id)
        {
            relatedData.Register(id);
        }

        /// <summary>
        /// 创建耗材匹配规则
        /// </summary>
        public string Create(ConsumablesMatchRuleEditDTO entity)
        {
            CheckRequired(entity);
            Init(entity.CONSUMABLES_MATCH_RULE_ID);
            CheckAlreadyExists();
            // IS_ACTIVE is normalised before mapping, so the stored header carries the converted
            // value.
            SetDefault(entity);

            var order = WmsAutoMapper.Mapper.Map<ConsumablesMatchRuleEditDTO, consumables_match_rule>(entity, new consumables_match_rule());
            repository.Insert(order);
            unitOfWorkWrap.Commit();

            // Returns the id the caller supplied, since header keys are not generated.
            return order.CONSUMABLES_MATCH_RULE_ID;
        }

        public string CreateDetail(ConsumablesMatchRuleDetailEditDTO entity)
        {
            CheckRequired(entity);
            Init(entity.CONSUMABLES_MATCH_RULE_ID);
            CheckExists();

            SetDefault(entity);

            var order = WmsAutoMapper.Mapper.Map<ConsumablesMatchRuleDetailEditDTO, consumables_match_rule_detail>(entity, new consumables_match_rule_detail());
            // Details are keyed by a fresh UUID; that GUID is what EditDetail, DeleteDetail and a
            // setting's DETAIL_GUID refer to.
            order.GUID = CommonMethod.GenerateUUID();
            // Existing LINE_IDs 1, 2 and 5 give 6; with no details the result is 1.
            order.LINE_ID = GenerateMaxLineId();
            detailRepository.Insert(order);
            unitOfWorkWrap.Commit();

            return order.GUID;
        }

        public string CreateSetting(ConsumablesMatchRuleSettingEditDTO entity)
        {
            CheckRequired(entity);
            Init(entity.CONSUMABLES_MATCH_RULE_ID);
            CheckExists();
            // The setting must hang under an existing detail of the same rule, and its consumable
            // must be flagged in sku_rule. These checks run before SetDefault, so the name lookup
            // only happens for valid input.
            CheckDetailExists(entity.DETAIL_GUID);
            CheckIsConsumables(entity);

            SetDefault(entity);

            var order = WmsAutoMapper.Mapper.Map<ConsumablesMatchRuleSettingEditDTO, consumables_match_rule_setting>(entity, new consumables_match_rule_setting());

            order.GUID = CommonMethod.GenerateUUID();
            order.LINE_ID = GenerateSettingMaxLineId();
            settingRepository.Insert(order);
            unitOfWorkWrap.Commit();

            return order.GUID;
        }

        public void Delete(string id)
        {
            Init(id);
            CheckExists();
            // Removes the header and then every detail and setting carrying this rule id, all in
            // the same commit.
            repository.Delete(id);
            detailRepository.BatchDelete(a => a.CONSUMABLES_MATCH_RULE_ID == id);
            settingRepository.BatchDelete(a => a.CONSUMABLES_MATCH_RULE_ID == id);
            unitOfWorkWrap.Commit();
        }

        public void DeleteDetail(string id, string guid)
        {
            Init(id);
            CheckExists();
            // The guid must belong to this rule before the detail is removed.
            CheckDetailExists(guid);
            detailRepository.Delete(guid);
            settingRepository.BatchDelete(a => a.DETAIL_GUID == guid); //删除明细对应的设置项
            unitOfWorkWrap.Commit();
        }

        public void DeleteSetting(string id, string guid)
        {
            Init(id);
            CheckExists();
            CheckSettingExists(guid);
            settingRepository.Delete(guid);
            unitOfWorkWrap.Commit();
        }

        /// <summary>
        /// 编辑耗材匹配规则
        /// </summary>
        public void Edit(ConsumablesMatchRuleEditDTO entity)
        {
            CheckRequired(entity);
            Init(entity.CONSUMABLES_MATCH_RULE_ID);
            CheckExists();
            SetDefault(entity);

            // The DTO is mapped onto the header loaded by relatedData, and that same entity is
            // then written back.
            var order = WmsAutoMapper.Mapper.Map(entity, relatedData.GetOrder());
            repository.Update(order);
            unitOfWorkWrap.Commit();
        }

        public void EditDetail(ConsumablesMatchRuleDetailEditDTO entity)
        {
            CheckRequired(entity);
            Init(entity.CONSUMABLES_MATCH_RULE_ID);
            CheckExists();
            CheckDetailExists(entity.GUID);
            SetDefault(entity);

            // CheckDetailExists above has already proved a match exists, so old is not null here.
            var old = relatedData.GetDetails().FirstOrDefault(f => f.GUID == entity.GUID);
            WmsAutoMapper.Mapper.Map(entity, old);
            detailRepository.Update(old);
            unitOfWorkWrap.Commit();
        }

        public void EditSetting(ConsumablesMatchRuleSettingEditDTO entity)
        {
            CheckRequired(entity);
            Init(entity.CONSUMABLES_MATCH_RULE_ID);
            CheckExists();
            CheckDetailExists(entity.DETAIL_GUID);
            CheckIsConsumables(entity);
            // Checks run in this order: rule, detail, consumable flag, then the setting guid
            // itself; the first one that fails decides the error.
            CheckSettingExists(entity.GUID);

            SetDefault(entity);

            var old = relatedData.GetSettings().FirstOrDefault(f => f.GUID == entity.GUID);
            WmsAutoMapper.Mapper.Map(entity, old);
            settingRepository.Update(old);
            unitOfWorkWrap.Commit();
        }

        /// <summary>
        /// The Get and Search methods bypass Init and relatedData and read the repositories
        /// directly.
        /// </summary>
        public consumables_match_rule Get(string id)
        {
            return repository.GetByID(id);
        }

        public consumables_match_rule_detail GetDetail(string id)
        {
            return detailRepository.GetByID(id);
        }

        public consumables_match_rule_setting GetSetting(string id)
        {
            return settingRepository.GetByID(id);
        }

        public System.Collections.Generic.List<consumables_match_rule> Search(SearchParameters search)
        {
            return repository.GetByPage(search);
        }

        public System.Collections.Generic.List<consumables_match_rule_detail> SearchDetail(SearchParameters search)
        {
            return detailRepository.GetByPage(search);
        }

        public System.Collections.Generic.List<consumables_match_rule_setting> SearchSetting(SearchParameters search)
        {
            return settingRepository.GetByPage(search);
        }

        private void SetDefault(ConsumablesMatchRuleEditDTO entity)
        {
            entity.IS_ACTIVE = entity.IS_ACTIVE.ToEmptyConvert();
        }

        private void SetDefault(ConsumablesMatchRuleDetailEditDTO entity)
        {
            entity.IS_ACTIVE = entity.IS_ACTIVE.ToEmptyConvert();
        }

        /// <summary>
        /// CONSUMABLES_NAME is filled from the sku's SKU_NAME only when the caller left it empty;
        /// if no sku matches, FirstOrDefault leaves it null.
        /// </summary>
        private void SetDefault(ConsumablesMatchRuleSettingEditDTO entity)
        {
            entity.IS_SUB_INV_QTY = entity.IS_SUB_INV_QTY.ToEmptyConvert();

            if (entity.CONSUMABLES_NAME.IsEmpty())
            {
                entity.CONSUMABLES_NAME = repo
                    .GetQueryableByQuery<sku>(a => a.SKU_ID == entity.CONSUMABLES_ID)
                    .Select(s => s.SKU_NAME)
                    .FirstOrDefault();
            }
        }

        /// <summary>
        /// 生成最大明细行号
        /// </summary>
        public decimal GenerateMaxLineId()
        {
            return GetDetailMaxLineId() + 1;
        }

        private decimal GetDetailMaxLineId()
        {
            var line = relatedData.GetDetails().Select(s => s.LINE_ID).OrderByDescending(o => o).FirstOrDefault();
            return line;
        }

        /// <summary>
        /// 生成最大设置项行号
        /// </summary>
        public decimal GenerateSettingMaxLineId()
        {
            return GetSettingMaxLineId() + 1;
        }

        private decimal GetSettingMaxLineId()
        {
            var line = relatedData.GetSettings().Select(s => s.LINE_ID).OrderByDescending(o => o).FirstOrDefault();
            return line;
        }
    }
}
