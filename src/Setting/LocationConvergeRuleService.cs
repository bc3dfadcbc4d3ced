/*
 * Manages location converge rules (header rows) and their detail lines: paged search, lookups by
 * id, and create, edit and delete for both levels. Each write loads the header into the rule field
 * through Init, runs a check method that reads that field and throws BusinessException, maps the
 * edit DTO onto an entity with WmsAutoMapper and commits through the lazily created unit-of-work
 * wrapper. The loaded header, its id and the current detail stay in instance fields between steps,
 * so checks and line-id generation depend on an earlier Init or InitDetail call on the same
 * instance.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Setting
{
    public partial class LocationConvergeRuleService : ILocationConvergeRuleService
    {
        #region 字段
        IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitofWorkWrap;
        /// <summary>
        /// Built on first access and reused afterwards; every Commit in this class goes through
        /// this wrapper.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> UnitofWorkWrap => unitofWorkWrap ??= new UnitOfWorkWrap<scmwmsContext>();
        private BaseService baseService;
        private BaseService BaseService => baseService ??= new BaseService();
        private ILocationConvergeRuleDetailRepository detailRepository;
        private ILocationConvergeRuleRepository repository;

        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        /// <summary>
        /// Header loaded by Init; null means no rule matched the id. Check methods and line-id
        /// generation read it.
        /// </summary>
        private location_converge_rule rule;
        /// <summary>
        /// Id last passed to Init, used only in the text of existence errors.
        /// </summary>
        private string ruleId;
        private List<location_converge_rule> rules;

        /// <summary>
        /// Detail loaded by InitDetail, or the entity newly mapped in CreateDetail.
        /// </summary>
        private location_converge_rule_detail detail;
        private List<location_converge_rule_detail> details;

        private CacheParterData cacheParterData;
        #endregion

        /// <summary>
        /// 依赖注入
        /// </summary>
        public LocationConvergeRuleService(ILocationConvergeRuleDetailRepository detailRepository, ILocationConvergeRuleRepository repository, UnitOfWorkWrap<scmwmsContext> unitOfWork, CacheTradePartner cacheTradePartner, IWmsWorkContext unity, CrudRepositoryBase repo, CacheParterData cacheParterData)
        {
            this.detailRepository = detailRepository;
            this.repository = repository;
            this.unitOfWork = unitOfWork;
            this.repo = repo;
            this.cacheParterData = cacheParterData;
            this.unity = unity;
        }

        #region 查询

        /// <summary>
        /// Paged query using the repository's default sort and flags, materialized into a list.
        /// </summary>
        public List<location_converge_rule> Search(SearchParameters searchParameters)
        {
            return repo.GetByPage<location_converge_rule>(searchParameters, "", false).ToList();
        }

        public List<location_converge_rule_detail> SearchDetail(SearchParameters searchParameters)
        {
            return repo.GetByPage<location_converge_rule_detail>(searchParameters, "", false).ToList();
        }

        public location_converge_rule Get(string ruleId)
        {
            return repo.GetByID<location_converge_rule>(ruleId);
        }

        public List<location_converge_rule_detail> GetDetails(string ruleId)
        {
            // Every detail line whose LOC_CONVERGE_RULE_ID equals the given id; empty list when
            // the rule has none.
            return repo.GetByQuery<location_converge_rule_detail>(n => n.LOC_CONVERGE_RULE_ID == ruleId, true, false);
        }

        public location_converge_rule_detail GetDetail(string guid)
        {
            return repo.GetByID<location_converge_rule_detail>(guid);
        }

        /// <summary>
        /// Works from the rule field set by an earlier Init; the argument is not read. With no rule
        /// loaded it returns 0, otherwise one above the highest existing LINE_ID.
        /// </summary>
        public decimal GetMaxLineId(string ruleId)
        {
            if (rule == null)
            {
                return 0;
            }
            return GenerateDetailMaxLineId();
        }
        #endregion

        #region 辅助
        /// <summary>
        /// Highest LINE_ID among the loaded rule's details, found by sorting descending and taking
        /// the first; yields no value when the rule has no lines.
        /// </summary>
        private decimal? GetDetailMaxLineId()
        {
            return repo.GetQueryableByQuery<location_converge_rule_detail>(n => n.LOC_CONVERGE_RULE_ID == rule.LOC_CONVERGE_RULE_ID, false).OrderByDescending(n => n.LINE_ID).Select(n => n.LINE_ID).FirstOrDefault();
        }

        /// <summary>
        /// A blank or null IS_ACTIVE becomes "N" before mapping, so a saved row always carries the
        /// flag.
        /// </summary>
        private void SetDefault(LocationConvergeRuleEditDTO rule)
        {
            if (string.IsNullOrEmpty(rule.IS_ACTIVE))
            {
                rule.IS_ACTIVE = "N";
            }
        }

        private void SetDefault(LocationConvergeRuleDetailEditDTO ruleDetail)
        {
            if (string.IsNullOrEmpty(ruleDetail.IS_ACTIVE))
            {
                ruleDetail.IS_ACTIVE = "N";
            }
        }

        #endregion

        #region 内部方法//
        #region 初始化
        public void Init(string ruleId)
        {
            this.ruleId = ruleId;
            rule = Get(ruleId);
        }
        private void InitDetail(string guid)
        {
            detail = GetDetail(guid);
        }
        #endregion
        #endregion

        #region 创建
        /// <summary>
        /// Init must run before CheckAleadyExist because that check reads the rule field; a found
        /// rule means a duplicate id. The field is then replaced by the entity mapped from the DTO.
        /// </summary>
        public void Create(LocationConvergeRuleEditDTO rule)
        {
            CheckReqired(rule);
            Init(rule.LOC_CONVERGE_RULE_ID);
            CheckAleadyExist();
            SetDefault(rule);
            this.rule = WmsAutoMapper.Mapper.Map<LocationConvergeRuleEditDTO, location_converge_rule>(rule);
            this.rule.ConvertNULL(true);
            BaseService.AutoFillModelData(this.rule);
            UnitofWorkWrap.Insert(this.rule, null);
            UnitofWorkWrap.Commit();
        }
        #endregion

        #region 编辑
        /// <summary>
        /// Maps the DTO onto the already loaded entity, so members the mapping does not cover keep
        /// their stored values.
        /// </summary>
        public void Edit(LocationConvergeRuleEditDTO rule)
        {
            CheckReqired(rule);
            Init(rule.LOC_CONVERGE_RULE_ID);
            CheckExist();
            SetDefault(rule);
            WmsAutoMapper.Mapper.Map(rule, this.rule);
            this.rule.ConvertNULL(true);
            BaseService.AutoFillModelData(this.rule);
            repo.Update(this.rule);
            UnitofWorkWrap.Commit();
        }
        #endregion

        #region 删除
        /// <summary>
        /// Removes only the header row; its detail lines are handled by DeleteDetails.
        /// </summary>
        public void Delete(string ruleId)
        {
            Init(ruleId);
            CheckExist();
            UnitofWorkWrap.Delete(rule);
            UnitofWorkWrap.Commit();
        }

        /// <summary>
        /// The header must exist. LINE_ID is computed after Init because the max query filters on
        /// the loaded rule, and the GUID is generated here, overwriting any value in the DTO.
        /// Returns the new GUID.
        /// </summary>
        public string CreateDetail(LocationConvergeRuleDetailEditDTO ruleDetail)
        {
            CheckReqired(ruleDetail);
            Init(ruleDetail.LOC_CONVERGE_RULE_ID);
            CheckExist();
            SetDefault(ruleDetail);
            ruleDetail.LINE_ID = GenerateDetailMaxLineId();
            ruleDetail.GUID = CommonMethod.GenerateGUID();
            detail = WmsAutoMapper.Mapper.Map<LocationConvergeRuleDetailEditDTO, location_converge_rule_detail>(ruleDetail);
            detail.ConvertNULL(true);
            BaseService.AutoFillModelData(detail);
            repo.Insert(detail);
            UnitofWorkWrap.Commit();
            return detail.GUID;
        }

        private decimal GenerateDetailMaxLineId()
        {
            return (GetDetailMaxLineId() ?? 0) + 1;
        }

        /// <summary>
        /// Both the header named in the DTO and the detail named by its GUID must exist before the
        /// DTO is mapped onto the loaded detail.
        /// </summary>
        public void EditDetail(LocationConvergeRuleDetailEditDTO ruleDetail)
        {
            CheckReqired(ruleDetail);
            Init(ruleDetail.LOC_CONVERGE_RULE_ID);
            CheckExist();
            InitDetail(ruleDetail.GUID);
            CheckDetailExist();
            SetDefault(ruleDetail);
            WmsAutoMapper.Mapper.Map(ruleDetail, detail);
            detail.ConvertNULL(true);
            BaseService.AutoFillModelData(detail);
            repo.Update(detail);
            UnitofWorkWrap.Commit();
        }

        /// <summary>
        /// Deletes all lines of one rule after confirming the header exists; Commit still runs when
        /// the rule has no lines.
        /// </summary>
        public void DeleteDetails(string ruleId)
        {
            Init(ruleId);
            CheckExist();

            var ruldetails = GetDetails(ruleId);
            if (ruldetails.Count > 0)
            {
                UnitofWorkWrap.Delete(ruldetails);

            }
            UnitofWorkWrap.Commit();
        }

        /// <summary>
        /// The detail is loaded first because its LOC_CONVERGE_RULE_ID is what identifies the
        /// header to check.
        /// </summary>
        public void DeleteDetail(string guid)
        {
            InitDetail(guid);
            CheckDetailExist();
            Init(detail.LOC_CONVERGE_RULE_ID);
            CheckExist();
            UnitofWorkWrap.Delete(detail);
            UnitofWorkWrap.Commit();
        }
        #endregion

        #region 检查
        /// <summary>
        /// Rule id and name are required; the first empty one stops processing with a
        /// BusinessException before any database read.
        /// </summary>
        private void CheckReqired(LocationConvergeRuleEditDTO rule)
        {
            if (string.IsNullOrEmpty(rule.LOC_CONVERGE_RULE_ID))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("LOC_CONVERGE_RULE_ID")));
            }
            if (string.IsNullOrEmpty(rule.LOC_CONVERGE_RULE_NAME))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("LOC_CONVERGE_RULE_NAME")));
            }
        }
        /// <summary>
        /// Detail needs its parent rule id and ASSIGN_DIMENSION; checked before Init so a missing
        /// id never reaches the lookup.
        /// </summary>
        private void CheckReqired(LocationConvergeRuleDetailEditDTO ruleDetail)
        {
            if (string.IsNullOrEmpty(ruleDetail.LOC_CONVERGE_RULE_ID))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("LOC_CONVERGE_RULE_ID")));
            }
            if (string.IsNullOrEmpty(ruleDetail.ASSIGN_DIMENSION))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("ASSIGN_DIMENSION")));
            }
        }


        /// <summary>
        /// Used by Create: a loaded rule means the id is already taken.
        /// </summary>
        private void CheckAleadyExist()
        {
            if (rule != null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]已存在"), C.R("LOC_CONVERGE_RULE_ID"), ruleId));
            }
        }
        /// <summary>
        /// Throws when Init found no rule, naming the id stored in ruleId.
        /// </summary>
        private void CheckExist()
        {
            if (rule == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("LOC_CONVERGE_RULE_ID"), ruleId));
            }
        }

        /// <summary>
        /// Throws when InitDetail found no detail; the message includes the ruleId field, which is
        /// whatever the last Init stored.
        /// </summary>
        private void CheckDetailExist()
        {
            if (detail == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}不存在或已删除"), C.R("LOC_CONVERGE_RULE_ID"), ruleId, C.R("GUID")));
            }
        }
        #endregion
    }
}
