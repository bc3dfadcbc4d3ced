/*
 * Creates, edits, deletes and searches relay rule sets and their detail lines. Each write
 * validates required fields, then calls Init to load the header by id into shared fields and
 * checks whether it exists. It then fills defaults, maps the DTO onto an entity and commits
 * through a lazily created unit of work. Because rule, ruleId and detail are instance fields, one
 * instance carries state across calls, and Init and the checks must run before those fields are
 * used. New detail lines get the next LINE_ID within their rule set and a generated GUID.
 */
using Autofac;
using Autofac.Features.AttributeFilters;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.Setting;
using Quantum.Framework;
using System.Collections.Generic;
using System.Transactions;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common.Cache;
using System.Linq;

namespace SCM.WMS7.Service.Setting
{
    public partial class RelayRuleSetService : IRelayRuleSetService
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork = null;
        /// <summary>
        /// Created on first use and reused for every commit this instance makes.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> UnitOfWork => unitOfWork ??= new UnitOfWorkWrap<scmwmsContext>();
        private BaseService baseService;
        private IRelayRuleSetDetailRepository detailRepository;
        private IRelayRuleSetRepository repository;
        private relay_rule_set rule;
        private string ruleId;
        private List<relay_rule_set> rules;
        private relay_rule_set_detail detail;
        private List<relay_rule_set_detail> details;
        private CacheParterData cacheParterData;
        public RelayRuleSetService(IRelayRuleSetDetailRepository detailRepository, IRelayRuleSetRepository repository, CacheTradePartner cacheTradePartner,
            IWmsWorkContext unity, CrudRepositoryBase repo, CacheParterData cacheParterData)
        {
            this.detailRepository = detailRepository;
            this.repository = repository;
            this.repo = repo;
            this.cacheParterData = cacheParterData;
            this.unity = unity;
        }

        public List<relay_rule_set> Search(SearchParameters searchParameters)
        {
            return repo.GetByPage<relay_rule_set>(searchParameters).ToList();
        }

        public List<relay_rule_set_detail> SearchDetail(SearchParameters searchParameters)
        {
            return repo.GetByPage<relay_rule_set_detail>(searchParameters).ToList();
        }

        public relay_rule_set Get(string ruleId)
        {
            return repo.GetByID<relay_rule_set>(ruleId);
        }

        public List<relay_rule_set_detail> GetDetails(string ruleId)
        {
            return repo.GetByQuery<relay_rule_set_detail>(x => x.RELAY_RULE_SET_ID == ruleId);
        }

        public relay_rule_set_detail GetDetail(string guid)
        {
            return repo.GetByID<relay_rule_set_detail>(guid);
        }

        /// <summary>
        /// Reads rule, so Init must already have loaded an existing header. Returns the highest
        /// LINE_ID among that header's details.
        /// </summary>
        private decimal? GetDetailMaxLineId()
        {
            return repo.GetQueryableByQuery<relay_rule_set_detail>(x => x.RELAY_RULE_SET_ID == rule.RELAY_RULE_SET_ID).OrderByDescending(x => x.LINE_ID).Select(x => x.LINE_ID).FirstOrDefault();
        }

        #region 逻辑处理

        /// <summary>
        /// A null or empty IS_ACTIVE becomes "N", so a record is inactive unless the caller sets
        /// it.
        /// </summary>
        private void SetDefault(RelayRuleSetEditDTO rule)
        {
            if (string.IsNullOrEmpty(rule.IS_ACTIVE))
            {
                rule.IS_ACTIVE = "N";
            }
        }

        private void SetDefault(RelayRuleSetDetailEditDTO ruleDetail)
        {
            if (string.IsNullOrEmpty(ruleDetail.IS_ACTIVE))
            {
                ruleDetail.IS_ACTIVE = "N";
            }
        }

        /// <summary>
        /// Leaves rule null when no header has that id. Callers use CheckExist or CheckAleadyExist
        /// to turn that into an error.
        /// </summary>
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

        #region 增删改

        public void Create(RelayRuleSetEditDTO rule)
        {
            CheckReqired(rule);
            Init(rule.RELAY_RULE_SET_ID);
            // Create expects no header with this id. The loaded header only serves this check and
            // is then replaced by the mapped entity.
            CheckAleadyExist();
            SetDefault(rule);

            this.rule = WmsAutoMapper.Mapper.Map<RelayRuleSetEditDTO, relay_rule_set>(rule);
            this.rule.ConvertNULL(true);
            this.rule.AutoFillModelData(unity);
            UnitOfWork.Insert(this.rule);
            UnitOfWork.Commit();
        }

        public void Edit(RelayRuleSetEditDTO rule)
        {
            CheckReqired(rule);
            Init(rule.RELAY_RULE_SET_ID);
            CheckExist();
            SetDefault(rule);

            // Copies the DTO onto the entity loaded by Init instead of creating a new one.
            WmsAutoMapper.Mapper.Map(rule, this.rule);
            this.rule.ConvertNULL(true);
            this.rule.AutoFillModelData(unity, false);
            repo.Update(this.rule);
            UnitOfWork.Commit();
        }

        public void Delete(string ruleId)
        {
            Init(ruleId);
            CheckExist();

            UnitOfWork.Delete(rule);
            UnitOfWork.Commit();
        }

        public string CreateDetail(RelayRuleSetDetailEditDTO ruleDetail)
        {
            CheckReqired(ruleDetail);
            Init(ruleDetail.RELAY_RULE_SET_ID);
            CheckExist();
            SetDefault(ruleDetail);

            // LINE_ID and GUID are assigned here, overriding whatever the DTO carried.
            ruleDetail.LINE_ID = GenerateDetailMaxLineId();
            ruleDetail.GUID = CommonMethod.GenerateGUID();
            detail = WmsAutoMapper.Mapper.Map<RelayRuleSetDetailEditDTO, relay_rule_set_detail>(ruleDetail);
            detail.ConvertNULL(true);
            detail.AutoFillModelData(unity);
            repo.Insert(detail);
            UnitOfWork.Commit();
            return detail.GUID;
        }

        private decimal GenerateDetailMaxLineId()
        {
            return (GetDetailMaxLineId() ?? 0m) + 1m;
        }


        public void EditDetail(RelayRuleSetDetailEditDTO ruleDetail)
        {
            CheckReqired(ruleDetail);
            Init(ruleDetail.RELAY_RULE_SET_ID);
            CheckExist();
            // The header is checked before the detail, so a wrong RELAY_RULE_SET_ID fails even
            // when the GUID exists.
            InitDetail(ruleDetail.GUID);
            CheckDetailExist();
            SetDefault(ruleDetail);

            WmsAutoMapper.Mapper.Map<RelayRuleSetDetailEditDTO, relay_rule_set_detail>(ruleDetail, detail);
            detail.ConvertNULL(true);
            detail.AutoFillModelData(unity, false);
            repo.Update(detail);
            UnitOfWork.Commit();
        }

        public void DeleteDetails(string ruleId)
        {
            Init(ruleId);
            CheckExist();

            var list = GetDetails(ruleId);
            // The commit still runs when there are no details to delete.
            if (list.Count > 0)
            {
                UnitOfWork.Delete(list);
            }

            UnitOfWork.Commit();
        }

        public void DeleteDetail(string guid)
        {
            // The detail is loaded first because its RELAY_RULE_SET_ID identifies which header to
            // check.
            InitDetail(guid);
            CheckDetailExist();
            Init(detail.RELAY_RULE_SET_ID);
            CheckExist();

            UnitOfWork.Delete(detail);
            UnitOfWork.Commit();
        }

        #endregion

        #region 校验

        private void CheckReqired(RelayRuleSetEditDTO rule)
        {
            if (string.IsNullOrEmpty(rule.RELAY_RULE_SET_ID))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("RELAY_RULE_SET_ID")));
            }

            if (string.IsNullOrEmpty(rule.RELAY_RULE_SET_NAME))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("RELAY_RULE_SET_NAME")));
            }
        }

        private void CheckReqired(RelayRuleSetDetailEditDTO ruleDetail)
        {
            if (string.IsNullOrEmpty(ruleDetail.RELAY_RULE_SET_ID))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("RELAY_RULE_SET_ID")));
            }

            // A SORT_ID of zero counts as missing.
            if (ruleDetail.SORT_ID == 0m)
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("SORT_ID")));
            }

            if (string.IsNullOrEmpty(ruleDetail.AREA_ID))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("AREA_ID")));
            }
        }

        /// <summary>
        /// Used only by Create: a loaded header means the id is already taken.
        /// </summary>
        private void CheckAleadyExist()
        {
            if (rule != null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]已存在"), C.R("RELAY_RULE_SET_ID"), ruleId));
            }
        }

        private void CheckExist()
        {
            if (rule == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("RELAY_RULE_SET_ID"), ruleId));
            }
        }

        private void CheckDetailExist()
        {
            // The message shows ruleId, the header id, rather than the GUID value that was looked
            // up.
            if (detail == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}不存在或已删除"), C.R("RELAY_RULE_SET_ID"), ruleId, C.R("GUID")));
            }
        }

        #endregion
    }
}
