/*
 * Maintains SKU mutex rules and their detail lines. Searches and lookups read straight through the
 * repository. Each write runs a fixed sequence: validate, load, check, apply defaults, map, fill
 * and commit. Init loads the master row into the ruleId and rule fields, and the Check methods,
 * the line-number query and the mapping steps all read that shared state, so Init must run before
 * them in every write path. Detail writes also keep the loaded line in detail through InitDetail.
 * These fields persist between calls, so each public write reloads them first.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;

namespace SCM.WMS7.Service.Setting
{
    public partial class SkuMutexRuleService : ISkuMutexRuleService
    {
        private Quantum.Framework.IWmsWorkContext unity;
        Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;
        private SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<Model.Models.scmwmsContext> unitofWorkWrap;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public SkuMutexRuleService(Quantum.Framework.IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo, SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<Model.Models.scmwmsContext> unitofWorkWrap)
        {
            this.unity = unity;
            this.repo = repo;
            this.unitofWorkWrap = unitofWorkWrap;
        }
        /// <summary>
        /// Returns the injected wrapper, and creates a new one only if the field is still null, so
        /// Insert, Delete and Commit always have a target.
        /// </summary>
        private SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<Model.Models.scmwmsContext> UnitofWorkWrap => unitofWorkWrap ??= new SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<Model.Models.scmwmsContext>();
        private Quantum.FrameWorkCore.BaseClass.Service.BaseService baseService;
        /// <summary>
        /// BaseService is created on first use; AutoFillModelData is applied to each entity just
        /// before it is inserted or updated.
        /// </summary>
        private Quantum.FrameWorkCore.BaseClass.Service.BaseService BaseService => baseService ??= new Quantum.FrameWorkCore.BaseClass.Service.BaseService();

        private string ruleId;//sku_mutex_rule_id
        /// <summary>
        /// Master row from the last Init call, or null when no row has that ID; CheckExist and
        /// CheckAleadyExist decide on this value.
        /// </summary>
        private sku_mutex_rule rule;

        /// <summary>
        /// Detail line loaded by the last InitDetail call or built by CreateDetail.
        /// </summary>
        private sku_mutex_rule_detail detail;

        #region 主表操作
        public List<sku_mutex_rule> Search(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters)
        {
            return repo.GetByPage<sku_mutex_rule>(searchParameters).ToList();
        }

        public List<sku_mutex_rule_detail> SearchDetail(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters)
        {
            return repo.GetByPage<sku_mutex_rule_detail>(searchParameters).ToList();
        }

        public sku_mutex_rule Get(string ruleId)
        {
            return repo.GetByID<sku_mutex_rule>(ruleId);
        }

        public List<sku_mutex_rule_detail> GetDetails(string ruleId)
        {
            // Filters on SKU_MUTEX_RULE_ID, returning every line of one rule; DeleteDetails uses
            // this set to remove them all.
            return repo.GetByQuery<sku_mutex_rule_detail>(n => n.SKU_MUTEX_RULE_ID == ruleId);
        }

        public sku_mutex_rule_detail GetDetail(string guid)
        {
            return repo.GetByID<sku_mutex_rule_detail>(guid);
        }
        #endregion

        #region private
        private Decimal? GetDetailMaxLineId()
        {
            // Reads rule from the last Init and dereferences it, so rule must be non-null here;
            // takes the highest LINE_ID among this rule's details.
            var maxlineId = repo.GetQueryableByQuery<sku_mutex_rule_detail>(n => n.SKU_MUTEX_RULE_ID == rule.SKU_MUTEX_RULE_ID).OrderByDescending(n => n.LINE_ID).Select(n => n.LINE_ID).FirstOrDefault();
            return maxlineId;
        }

        private void SetDefault(SkuMutexRuleEditDTO rule)
        {
            //未录入设置为停用
            if (string.IsNullOrEmpty(rule.IS_ACTIVE))
            {
                rule.IS_ACTIVE = "N";
            }
        }

        private void SetDefault(SkuMutexRuleDetailEditDTO ruleDetail)
        {
            //未录入设置为停用
            if (string.IsNullOrEmpty(ruleDetail.IS_ACTIVE))
            {
                ruleDetail.IS_ACTIVE = "N";
            }
        }
        #endregion

        #region 主表操作
        public void Init(string ruleId)
        {
            this.ruleId = ruleId;
            // ruleId is stored even when Get finds nothing, so the messages raised by the Check
            // methods can still show the requested ID.
            rule = Get(ruleId);
        }

        private void InitDetail(string guid)
        {
            detail = GetDetail(guid);
        }

        public void Create(SkuMutexRuleEditDTO rule)
        {
            CheckReqired(rule);
            Init(rule.SKU_MUTEX_RULE_ID);
            // A non-null rule after Init means the ID is taken, so duplicates are rejected before
            // anything is mapped or inserted.
            CheckAleadyExist();
            SetDefault(rule);
            // The mapped entity replaces the null left by Init, so from here this.rule is the new
            // row that is inserted.
            this.rule = WmsAutoMapper.Mapper.Map<SkuMutexRuleEditDTO, sku_mutex_rule>(rule);
            BaseService.AutoFillModelData(this.rule);
            UnitofWorkWrap.Insert(this.rule);
            UnitofWorkWrap.Commit();
        }

        public void Edit(SkuMutexRuleEditDTO rule)
        {
            CheckReqired(rule);
            Init(rule.SKU_MUTEX_RULE_ID);
            CheckExist();
            SetDefault(rule);
            // Maps the DTO onto the entity loaded by Init instead of creating a new one, so the
            // update targets the existing row.
            WmsAutoMapper.Mapper.Map(rule, this.rule);
            BaseService.AutoFillModelData(this.rule);
            repo.Update(this.rule);
            UnitofWorkWrap.Commit();
        }

        public void Delete(string ruleId)
        {
            Init(ruleId);
            CheckExist();
            // Removes the master entity; DeleteDetails is the method here that removes its lines.
            UnitofWorkWrap.Delete(rule);
            UnitofWorkWrap.Commit();
        }
        #endregion

        #region 详明细操作
        public string CreateDetail(SkuMutexRuleDetailEditDTO ruleDetail)
        {
            CheckReqired(ruleDetail);
            // Detail validation runs before Init, so a request with no condition fails without
            // reading the master row.
            CheckAllConditionEmpty(ruleDetail);
            Init(ruleDetail.SKU_MUTEX_RULE_ID);
            CheckExist();
            SetDefault(ruleDetail);
            ruleDetail.GUID = CommonMethod.GenerateGUID();
            ruleDetail.LINE_ID = GenerateDetailMaxLineId();
            detail = WmsAutoMapper.Mapper.Map<SkuMutexRuleDetailEditDTO, sku_mutex_rule_detail>(ruleDetail);
            // Set after mapping, so 5000 is stored on every new line whatever the DTO carried;
            // EditDetail does not set it.
            detail.MAX_SKU_MUTEX_COUNT = 5000;
            BaseService.AutoFillModelData(detail);
            repo.Insert(detail);
            UnitofWorkWrap.Commit();
            return detail.GUID;
        }

        /// <summary>
        /// Example: if the rule's lines have LINE_ID 1, 2 and 5, the result is 6; when the rule has
        /// no lines the query gives no number and the result is 1.
        /// </summary>
        private decimal GenerateDetailMaxLineId()
        {
            return GetDetailMaxLineId().GetValueOrDefault() + Decimal.One;
        }

        public void EditDetail(SkuMutexRuleDetailEditDTO ruleDetail)
        {
            CheckReqired(ruleDetail);
            CheckAllConditionEmpty(ruleDetail);
            Init(ruleDetail.SKU_MUTEX_RULE_ID);
            CheckExist();
            // The detail is loaded only after the master check, so a missing master is reported
            // before a missing detail.
            InitDetail(ruleDetail.GUID);
            CheckDetailExist();
            SetDefault(ruleDetail);
            WmsAutoMapper.Mapper.Map(ruleDetail, detail);
            BaseService.AutoFillModelData(detail);
            repo.Update(detail);
            UnitofWorkWrap.Commit();
        }

        /// <summary>
        /// 删除主档时删除从档
        /// </summary>
        public void DeleteDetails(string ruleId)
        {
            Init(ruleId);
            // CheckExist throws when Get no longer finds the master, so this has to run while the
            // master row still exists.
            CheckExist();
            List<sku_mutex_rule_detail> det = GetDetails(ruleId);
            if (det.Count > 0)
            {
                UnitofWorkWrap.Delete(det);
            }
            // Commit runs even when the rule has no lines, so a rule without details passes
            // without error.
            UnitofWorkWrap.Commit();
        }

        public void DeleteDetail(string guid)
        {
            // Only the GUID is given, so the detail is loaded first and its SKU_MUTEX_RULE_ID is
            // then used to load and check the master.
            InitDetail(guid);
            CheckDetailExist();
            Init(detail.SKU_MUTEX_RULE_ID);
            CheckExist();
            UnitofWorkWrap.Delete(detail);
            UnitofWorkWrap.Commit();
        }
        #endregion

        /// <summary>
        /// Returns 0 when the rule does not exist and otherwise the next free line number, for
        /// example 3 when the highest LINE_ID is 2; it also leaves ruleId and rule as Init set
        /// them.
        /// </summary>
        public decimal GetMaxLineId(string ruleId)
        {
            Init(ruleId);
            if (rule == null)
            {
                return decimal.Zero;
            }
            return GenerateDetailMaxLineId();
        }

        #region 辅助
        private void CheckReqired(SkuMutexRuleEditDTO rule)
        {
            // Throws on the first missing field, so an empty ID is reported even when the name is
            // also empty.
            if (String.IsNullOrEmpty(rule.SKU_MUTEX_RULE_ID))
            {
                throw new BusinessException(String.Format(C.R("{0}不能为空"), C.R("SKU_MUTEX_RULE_ID")));
            }
            if (String.IsNullOrEmpty(rule.SKU_MUTEX_RULE_NAME))
            {
                throw new BusinessException(String.Format(C.R("{0}不能为空"), C.R("SKU_MUTEX_RULE_NAME")));
            }
        }

        private void CheckReqired(SkuMutexRuleDetailEditDTO ruleDetail)
        {
            // Only SKU_MUTEX_TYPE is required by this check.
            if (String.IsNullOrEmpty(ruleDetail.SKU_MUTEX_TYPE))
            {
                throw new BusinessException(String.Format(C.R("{0}不能为空"), C.R("SKU_MUTEX_TYPE")));
            }
        }

        private void CheckAleadyExist()
        {
            // Called only by Create: a rule still present after Init means the ID is already used.
            if (rule != null)
            {
                throw new BusinessException(String.Format(C.R("{0}[{1}]已存在"), C.R("SKU_MUTEX_RULE_ID"), ruleId));
            }
        }

        private void CheckExist()
        {
            if (rule == null)
            {
                throw new BusinessException(String.Format(C.R("{0}[{1}]不存在或已删除"), C.R("SKU_MUTEX_RULE_ID"), ruleId));
            }
        }
        private void CheckDetailExist()
        {
            if (detail == null)
            {
                throw new BusinessException(String.Format(C.R("{0}[{1}]{2}不存在或已删除"), C.R("SKU_MUTEX_RULE_ID"), ruleId, C.R("GUID")));
            }
        }
        private void CheckAllConditionEmpty(SkuMutexRuleDetailEditDTO ruleDetail)
        {
            // Throws only when all seven fields are null or empty; one filled field, for example
            // only CONSTRAINT_ID, is enough to pass.
            if (String.IsNullOrEmpty(ruleDetail.SKU_CLASS_ID) && String.IsNullOrEmpty(ruleDetail.SKU_CLASS_ID2) && String.IsNullOrEmpty(ruleDetail.LIEF_CYCLE) && String.IsNullOrEmpty(ruleDetail.FREIGHT_CLASS_SC) && String.IsNullOrEmpty(ruleDetail.SKU_FEATURES) && String.IsNullOrEmpty(ruleDetail.TEMPERATURE_PSC)&&String.IsNullOrEmpty(ruleDetail.CONSTRAINT_ID))
            {
                throw new BusinessException(String.Format(C.R("{0}[{1}]明细至少包含一个条件或约束"), C.R("SKU_MUTEX_RULE_ID"), ruleId));
            }
        }
        #endregion
    }
}
