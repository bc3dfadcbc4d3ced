/*
 * Maintains task assignment rules and their detail lines. Lookups read through the
 * CrudRepositoryBase repo. Each write validates, loads the master through Init, checks it, applies
 * defaults, maps the DTO to an entity, blanks empty strings with ConvertNULL, fills model data and
 * commits. Init stores the ID and master row in fields that the Check methods and the line-number
 * query read, so it must run first in every write path. Detail writes keep the loaded or created
 * line in detail, and the Detail property exposes it after the call.
 */
using Quantum.FrameWorkCore.Architecture;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Log;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Extension;
using System.Resources;
using SCM.Contract.TMS7.Model;
using SCM.Contract.TMS7;
using Quantum.Utilities;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using SCM.Contract.Common;
using SCM.Contract.Cloud;

namespace SCM.WMS7.Service.Setting
{
    public partial class TaskAssignRuleSettingService : ITaskAssignRuleSettingService
    {
        private Quantum.Framework.IWmsWorkContext unity;
        Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;
        private SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<Model.Models.scmwmsContext> unitofWorkWrap;
        /// <summary>
        /// The constructor does not set unitofWorkWrap, so this property creates the wrapper on
        /// first use and reuses it for later Insert, Delete and Commit calls.
        /// </summary>
        private SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<Model.Models.scmwmsContext> UnitofWorkWrap => unitofWorkWrap ??= new SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<Model.Models.scmwmsContext>();
        private Quantum.FrameWorkCore.BaseClass.Service.BaseService baseService;
        /// <summary>
        /// Created on first use; AutoFillModelData runs on each entity just before it is inserted
        /// or updated.
        /// </summary>
        private Quantum.FrameWorkCore.BaseClass.Service.BaseService BaseService => baseService ??= new Quantum.FrameWorkCore.BaseClass.Service.BaseService();

        private ITaskAssignRuleSettingDetailRepository detailRepository;
        private ITaskAssignRuleSettingRepository repository;

        /// <summary>
        /// Master row from the last Init, or null when the ID was not found; the Check methods and
        /// GetDetailMaxLineId read it.
        /// </summary>
        private task_assign_rule_set rule;
        private string ruleId;//task_assign_rule_id
        private List<task_assign_rule_set> rules;

        /// <summary>
        /// Exposes the detail field: the line loaded by InitDetail or the one built by
        /// CreateDetail, or null before either has run.
        /// </summary>
        public task_assign_rule_set_detail Detail
        {
            get { return detail; }
        }
        private task_assign_rule_set_detail detail;
        private List<task_assign_rule_set_detail> details;

        private SCM.WMS7.Service.Common.Cache.CacheParterData cacheParterData;
        /// <summary>
        /// Stores the injected repositories, repo, cacheParterData and unity; the unit of work and
        /// BaseService are created by their properties when first used.
        /// </summary>
        public TaskAssignRuleSettingService(ITaskAssignRuleSettingDetailRepository detailRepository, ITaskAssignRuleSettingRepository repository,CacheTradePartner cacheTradePartner, Quantum.Framework.IWmsWorkContext unity, CrudRepositoryBase repo, CacheParterData cacheParterData)
        {
            this.detailRepository = detailRepository;
            this.repository = repository;
            this.repo = repo;
            this.cacheParterData = cacheParterData;
            this.unity = unity;
        }

        #region 主表操作
        public List<task_assign_rule_set> Search(SearchParameters searchParameters)
        {
            return repo.GetByPage<task_assign_rule_set>(searchParameters).ToList();
        }

        public List<task_assign_rule_set_detail> SearchDetail(SearchParameters searchParameters)
        {
            return repo.GetByPage<task_assign_rule_set_detail>(searchParameters).ToList();
        }

        public task_assign_rule_set Get(string ruleId)
        {
            return repo.GetByID<task_assign_rule_set>(ruleId);
        }

        public List<task_assign_rule_set_detail> GetDetails(string ruleId)
        {
            // Returns every detail whose TASK_ASSIGN_RULE_ID matches; DeleteDetails removes this
            // set.
            return repo.GetByQuery<task_assign_rule_set_detail>(n=>n.TASK_ASSIGN_RULE_ID==ruleId);
        }

        public task_assign_rule_set_detail GetDetail(string guid)
        {
            return repo.GetByID<task_assign_rule_set_detail>(guid);
        }
        #endregion

        #region private
        /// <summary>
        /// Returns 0 when no rule has the ID and otherwise the next line number, for example 4 when
        /// the highest LINE_ID is 3; the rule and ruleId fields keep what Init loaded.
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
        private Decimal? GetDetailMaxLineId()
        {
            // Dereferences rule from the last Init, so callers check that the rule exists first;
            // picks the highest LINE_ID among that rule's details.
            var maxlineId = repo.GetQueryableByQuery<task_assign_rule_set_detail>(n => n.TASK_ASSIGN_RULE_ID == rule.TASK_ASSIGN_RULE_ID).OrderByDescending(n => n.LINE_ID).Select(n=>n.LINE_ID).FirstOrDefault();
            return maxlineId;
        }

        private void SetDefault(TaskAssignRuleSetEditDTO rule)
        {
            //未录入设置为停用
            if (string.IsNullOrEmpty(rule.IS_ACTIVE))
            {
                rule.IS_ACTIVE = "N";
            }
        }

        private void SetDefault(TaskAssignRuleSetDetailEditDTO ruleDetail)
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
            // ruleId is stored even when Get returns null, so the Check methods' messages still
            // name the requested ID.
            rule = Get(ruleId);
        }

        private void InitDetail(string guid)
        {
            detail = GetDetail(guid);
        }

        public void Create(TaskAssignRuleSetEditDTO rule)
        {
            CheckReqired(rule);
            Init(rule.TASK_ASSIGN_RULE_ID);
            // Create requires that Init found nothing; an existing row with the same ID makes
            // CheckAleadyExist throw before any insert.
            CheckAleadyExist();
            SetDefault(rule);            
            // The mapped entity replaces the null from Init, so this.rule now holds the row being
            // inserted.
            this.rule = WmsAutoMapper.Mapper.Map<TaskAssignRuleSetEditDTO, task_assign_rule_set>(rule);
            this.rule.ConvertNULL(true);//设置前端传值的空字符为Null，避免设置默认值的时候，把null字符设置为默认值
            BaseService.AutoFillModelData(this.rule);
            UnitofWorkWrap.Insert(this.rule);
            UnitofWorkWrap.Commit();
        }

        public void Edit(TaskAssignRuleSetEditDTO rule)
        {
            CheckReqired(rule);
            Init(rule.TASK_ASSIGN_RULE_ID);
            CheckExist();
            SetDefault(rule);
            // Maps onto the entity Init loaded, so the update applies to the stored row rather
            // than to a new instance.
            WmsAutoMapper.Mapper.Map(rule, this.rule);
            this.rule.ConvertNULL(true);//设置前端传值的空字符为Null，避免设置默认值的时候，把null字符设置为默认值
            BaseService.AutoFillModelData(this.rule);
            repo.Update(this.rule);
            UnitofWorkWrap.Commit();
        }

        public void Delete(string ruleId)
        {
            Init(ruleId);
            CheckExist();
            // Removes the master entity; its lines are removed by DeleteDetails.
            UnitofWorkWrap.Delete(rule);
            UnitofWorkWrap.Commit();
        }
        #endregion

        #region 详明细操作
        public string CreateDetail(TaskAssignRuleSetDetailEditDTO ruleDetail)
        {
            CheckReqired(ruleDetail);
            Init(ruleDetail.TASK_ASSIGN_RULE_ID);
            CheckExist();
            SetDefault(ruleDetail);
            // LINE_ID is computed before mapping so the entity carries it; the value is one above
            // the rule's highest existing LINE_ID.
            ruleDetail.LINE_ID = GenerateDetailMaxLineId();
            // The GUID is generated here, replacing any GUID in the incoming DTO; the method
            // returns it so callers can address the new line.
            ruleDetail.GUID = CommonMethod.GenerateGUID();
            detail = WmsAutoMapper.Mapper.Map<TaskAssignRuleSetDetailEditDTO, task_assign_rule_set_detail>(ruleDetail);
            //设置前端传值的空字符为Null，避免设置默认值的时候，把null字符设置为默认值
            detail.ConvertNULL(true);
            BaseService.AutoFillModelData(detail);
            repo.Insert(detail);
            UnitofWorkWrap.Commit();
            return detail.GUID;
        }

        private decimal GenerateDetailMaxLineId()
        {
            // Example: lines numbered 1, 2 and 7 give 8; with no lines the query gives no number
            // and the result is 1.
            return GetDetailMaxLineId().GetValueOrDefault() + Decimal.One;
        }

        public void EditDetail(TaskAssignRuleSetDetailEditDTO ruleDetail)
        {
            CheckReqired(ruleDetail);
            Init(ruleDetail.TASK_ASSIGN_RULE_ID);
            CheckExist();
            // The master is checked before the detail is loaded, so a missing master is reported
            // first; the detail found by GUID is then edited in place.
            InitDetail(ruleDetail.GUID);
            CheckDetailExist();
            SetDefault(ruleDetail);
            WmsAutoMapper.Mapper.Map(ruleDetail, detail);
            //设置前端传值的空字符为Null，避免设置默认值的时候，把null字符设置为默认值
            detail.ConvertNULL(true);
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
            List<task_assign_rule_set_detail> det = GetDetails(ruleId);
            if (det.Count > 0)
            {
                UnitofWorkWrap.Delete(det);
            }
            // Commit runs even when the rule has no lines.
            UnitofWorkWrap.Commit();
        }

        public void DeleteDetail(string guid)
        {
            // Only the GUID is given, so the detail is loaded first and its TASK_ASSIGN_RULE_ID is
            // then used to load and check the master.
            InitDetail(guid);
            CheckDetailExist();
            Init(detail.TASK_ASSIGN_RULE_ID);
            CheckExist();
            UnitofWorkWrap.Delete(detail);
            UnitofWorkWrap.Commit();
        }
        #endregion

        #region 辅助
        private void CheckReqired(TaskAssignRuleSetEditDTO rule)
        {
            // Checks stop at the first empty field in the order ID, name, type, so each call
            // raises at most one message.
            if (String.IsNullOrEmpty(rule.TASK_ASSIGN_RULE_ID))
            {
                throw new BusinessException(String.Format(C.R("{0}不能为空"), C.R("TASK_ASSIGN_RULE_ID")));
            }
            if (String.IsNullOrEmpty(rule.TASK_ASSIGN_RULE_NAME))
            {
                throw new BusinessException(String.Format(C.R("{0}不能为空"), C.R("TASK_ASSIGN_RULE_NAME")));
            }
            if (String.IsNullOrEmpty(rule.TASK_ASSIGN_TYPE))
            {
                throw new BusinessException(String.Format(C.R("{0}不能为空"), C.R("TASK_ASSIGN_TYPE")));
            }
        }

        private void CheckReqired(TaskAssignRuleSetDetailEditDTO ruleDetail)
        {
            // A detail only needs its master ID here; CheckExist after Init then confirms that the
            // master exists.
            if (String.IsNullOrEmpty(ruleDetail.TASK_ASSIGN_RULE_ID))
            {
                throw new BusinessException(String.Format(C.R("{0}不能为空"), C.R("TASK_ASSIGN_RULE_ID")));
            }
        }

        private void CheckAleadyExist()
        {
            // Only Create calls this: a rule still present after Init means the ID is already
            // used.
            if (rule != null)
            {
                throw new BusinessException(String.Format(C.R("{0}[{1}]已存在"), C.R("TASK_ASSIGN_RULE_ID"), ruleId));
            }
        }

        private void CheckExist()
        {
            if (rule == null)
            {
                throw new BusinessException(String.Format(C.R("{0}[{1}]不存在或已删除"), C.R("TASK_ASSIGN_RULE_ID"), ruleId));
            }
        }
        private void CheckDetailExist()
        {
            // Raised by EditDetail and DeleteDetail when the GUID matches no detail line.
            if (detail == null)
            {
                throw new BusinessException(String.Format(C.R("{0}[{1}]{2}不存在或已删除"), C.R("TASK_ASSIGN_RULE_ID"), ruleId,C.R("GUID")));
            }
        }
        #endregion
    }
}
