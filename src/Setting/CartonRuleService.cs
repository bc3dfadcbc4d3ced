/*
 * Creates, edits and deletes carton rules (carton_rule) and their detail lines
 * (carton_rule_detail), and reads them through the repository. Each public write method first
 * loads state into instance fields: Init sets the rule ID and the loaded rule, and InitDetail sets
 * the carton ID, line ID and loaded detail. The Check methods then test those fields and throw a
 * BusinessException before anything is written. The write goes through repo or unitofWorkWrap and
 * is saved by a final unitofWorkWrap.Commit. The fields keep their values after a call returns, so
 * a later call on the same instance can see the previous rule or detail.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Autofac;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Setting
{
    /// <summary>
    ///     包装服务逻辑实现
    /// </summary>
    public class CartonRuleService : ICartonRuleService
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitofWorkWrap;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public CartonRuleService(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitofWorkWrap)
        {
            this.unity = unity;
            this.repo = repo;
            this.unitofWorkWrap = unitofWorkWrap;
            this.fillService = new BaseService();
        }
        private BaseService fillService;
        /// <summary>
        /// Working state shared by the public methods. It is set by Init and InitDetail and used by
        /// the Check methods, both for their null tests and for the values shown in their error
        /// messages.
        /// </summary>
        private string ruleId;
        private decimal lineId;
        private string cartonId;
        private carton_rule rule;
        private carton_rule_detail detail;

        /// <summary>
        /// 查询包装相关列表
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<carton_rule> Search(SearchParameters searchParameters)
        {
            // Paging and filtering follow the given SearchParameters. The page is returned as a
            // list.
            return repo.GetByPage<carton_rule>(searchParameters).ToList();
        }

        /// <summary>
        /// 查询包装明细列表
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<carton_rule_detail> SearchDetail(SearchParameters searchParameters)
        {
            return repo.GetByPage<carton_rule_detail>(searchParameters).ToList();
        }

        public carton_rule Get(string ruleId)
        {
            return repo.GetByID<carton_rule>(ruleId);
        }

        public List<carton_rule_detail> GetDetails(string ruleId)
        {
            
            // Returns every detail line under the rule, across all carton IDs. The list is empty
            // when the rule has none.
            return repo.GetByQuery<carton_rule_detail>(n => n.CARTON_RULE_ID == ruleId);
            
        }

        public carton_rule_detail GetDetail(string ruleId, string cartonId, decimal lineId)
        {
            
            // A detail's key is the rule ID, carton ID and line ID, passed in that order.
            return repo.GetByID<carton_rule_detail>(ruleId, cartonId, lineId);
        }
        /// <summary>
        /// 编辑约束ID
        /// </summary>
        /// <param name="data"></param>
        /// <param name="contraintId"></param>
        public void SetDetailContraintId(CartonRuleDetailEditDTO data,string contraintId)
        {
            // Reuses the detail cached by an earlier call only when all three key parts match.
            // Otherwise the detail is read again by key.
            if (detail != null && detail.CARTON_RULE_ID == data.CARTON_RULE_ID && detail.CARTON_ID == data.CARTON_ID &&
                detail.LINE_ID == data.LINE_ID)
            {
                detail.CONSTRAINTS_ID = contraintId;
                repo.Update(detail);
            }
            else
            {
                carton_rule_detail existDetail = GetDetail(data.CARTON_RULE_ID, data.CARTON_ID, data.LINE_ID);
                // A missing detail stops the update before anything is committed.
                if (existDetail == null)
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}{4}[{5}]不存在或已删除"),
                        C.R("CARTON_RULE_ID"), ruleId
                        , C.R("CARTON_ID"), cartonId, C.R("LINE_ID"), lineId));
                }
                existDetail.CONSTRAINTS_ID = contraintId;
                repo.Update(existDetail);
            }

            // Commits in both branches, so the changed constraint ID is saved however the detail
            // was found.
            unitofWorkWrap.Commit();

        }

        /// <summary>
        /// 生成明细LineID
        /// </summary>
        /// <param name="ruleId"></param>
        /// <param name="cartonId"></param>
        /// <returns></returns>
        private decimal GenerateDetailMaxLineId(string ruleId, string cartonId)
        {
            return repo
                .GetQueryableByQuery<carton_rule_detail>(n => n.CARTON_RULE_ID == ruleId && n.CARTON_ID == cartonId)
                .OrderByDescending(n => n.LINE_ID)
                .Select(n => n.LINE_ID)
                .FirstOrDefault() + 1;
        }

        /// <summary>
        /// 设置默认值
        /// </summary>
        /// <param name="rule"></param>
        private void SetDefault(CartonRuleEditDTO rule)
        {
            // Each flag left null or empty becomes "N". Values already filled in are kept.
            if (string.IsNullOrEmpty(rule.IS_ACTIVE))
            {
                rule.IS_ACTIVE = "N";
            }
            
            if (string.IsNullOrEmpty(rule.SKU_MUTEX))
            {
                rule.SKU_MUTEX ="N";
            }
            
            if (string.IsNullOrEmpty(rule.CARTON_FIRST))
            {
                rule.CARTON_FIRST ="N";
            }
            if (string.IsNullOrEmpty(rule.SERVICE_PROVIDER_FIRST))
            {
                rule.SERVICE_PROVIDER_FIRST ="N";
            }

            CommonMethod.ConvertNULL(rule); //特殊处理全部转null
        }

        /// <summary>
        /// 初始化操作
        /// </summary>
        /// <param name="ruleId"></param>
        public void Init(string ruleId)
        {
            // Loads the rule for this ID into the rule field. The field is null when no such rule
            // exists, and CheckExist and CheckAleadyExist test exactly that.
            this.ruleId = ruleId;
            this.rule = Get(ruleId);
            // Resets only lineId. cartonId and detail keep the values from any earlier call until
            // InitDetail runs.
            this.lineId = default(decimal);
        }

        private void InitDetail(string cartonId, decimal lineId)
        {
            this.lineId = lineId;
            this.cartonId = cartonId;
            // Reads this.rule.CARTON_RULE_ID, so Init must run and CheckExist must pass first, or
            // rule is null here.
            this.detail = GetDetail(this.rule.CARTON_RULE_ID, cartonId, lineId);
        }

        /// <summary>
        /// 创建主表记录
        /// </summary>
        public void Create(CartonRuleEditDTO rule)
        {
            //检查非空
            this.CheckReqired(rule);

            //初始化操作
            this.Init(rule.CARTON_RULE_ID);

            //一样的主键编码是否存在
            this.CheckAleadyExist();

            //设置默认值
            this.SetDefault(rule);

            // Replaces the rule field, which Init left null, with a new entity built from the DTO
            // after the defaults were set.
            this.rule = WmsAutoMapper.Mapper.Map<CartonRuleEditDTO, carton_rule>(rule);
            fillService.AutoFillModelData(this.rule);

            // Inserts through the unit of work, and the Commit below saves it.
            unitofWorkWrap.Insert(this.rule);

            unitofWorkWrap.Commit();
        }

        /// <summary>
        /// 编辑主表记录
        /// </summary>
        public void Edit(CartonRuleEditDTO rule)
        {
            //检查非空
            this.CheckReqired(rule);

            //初始化操作
            this.Init(rule.CARTON_RULE_ID);

            //记录是否存在
            this.CheckExist();

            //设置默认值
            this.SetDefault(rule);

            //拷贝替换
            WmsAutoMapper.Mapper.Map<CartonRuleEditDTO, carton_rule>(rule, this.rule);

            // Mapping into the loaded entity updates it in place, so the Update below writes the
            // changed values.
            fillService.AutoFillModelData(this.rule);

            repo.Update(this.rule);

            unitofWorkWrap.Commit();
        }

        /// <summary>
        /// 删除主表记录
        /// </summary>
        public void Delete(string ruleId)
        {
            //初始化操作
            this.Init(ruleId);

            //记录是否存在
            this.CheckExist();

            // Deletes the rule that Init loaded. Its detail lines are not deleted here;
            // DeleteDetails does that.
            unitofWorkWrap.Delete(rule);

            unitofWorkWrap.Commit();
        }

        /// <summary>
        /// 创建详细表记录
        /// </summary>
        public decimal CreateDetail(CartonRuleDetailEditDTO ruleDetail)
        {
            //检查非空
            this.CheckRequired(ruleDetail);

            //初始化操作
            this.Init(ruleDetail.CARTON_RULE_ID);

            //主表记录是否存在
            this.CheckExist();

            // The new detail is kept in the detail field, so a later SetDetailContraintId call
            // with the same key can reuse it.
            detail = WmsAutoMapper.Mapper.Map<CartonRuleDetailEditDTO, carton_rule_detail>(ruleDetail);

            // Must run after mapping: it replaces any LINE_ID taken from the DTO with the next
            // free number for the rule and carton.
            SetDetailDefault(detail);

            fillService.AutoFillModelData(detail);

            repo.Insert(detail);

            unitofWorkWrap.Commit();

            return detail.LINE_ID;

        }

        private void SetDetailDefault(carton_rule_detail detail)
        {
            // The line number is unique only within one rule and carton pair. Different cartons
            // under the same rule each count from 1.
            detail.LINE_ID = GenerateDetailMaxLineId(detail.CARTON_RULE_ID, detail.CARTON_ID);
        }

        /// <summary>
        /// 编辑详细表记录
        /// </summary>
        public void EditDetail(CartonRuleDetailEditDTO ruleDetail)
        {
            //检查非空
            this.CheckRequired(ruleDetail);

            //初始化操作
            this.Init(ruleDetail.CARTON_RULE_ID);

            //主表记录是否存在
            this.CheckExist();

            //初始化详细表记录
            this.InitDetail(ruleDetail.CARTON_ID, ruleDetail.LINE_ID);

            //详细表记录是否存在
            this.CheckDetailExist();

            //拷贝替换
            WmsAutoMapper.Mapper.Map<CartonRuleDetailEditDTO, carton_rule_detail>(ruleDetail, detail);

            fillService.AutoFillModelData(detail);

            repo.Update(detail);

            unitofWorkWrap.Commit();
        }

        /// <summary>
        /// 删除所有详细表记录
        /// </summary>
        public void DeleteDetails(string ruleId)
        {
            //初始化操作
            this.Init(ruleId);

            //主表记录是否存在
            this.CheckExist();

            List<carton_rule_detail> details = this.GetDetails(ruleId);

            // Delete is called only when there are details to remove. With none, the method still
            // commits.
            if (details.Count > 0)
            {
                unitofWorkWrap.Delete(details);
            }

            // Commits even when nothing was deleted. The rule is required to exist, but it may
            // have no details.
            unitofWorkWrap.Commit();
        }

        /// <summary>
        /// 删除详细表记录
        /// </summary>
        public void DeleteDetail(string ruleId, string cartonId, decimal lineId)
        {
            //初始化操作
            this.Init(ruleId);

            //主表记录是否存在
            this.CheckExist();

            //初始化详细表记录
            this.InitDetail(cartonId, lineId);

            //详细表记录是否存在
            this.CheckDetailExist();

            // The detail must have been found by InitDetail; CheckDetailExist has already thrown
            // if it is null.
            unitofWorkWrap.Delete(detail);

            unitofWorkWrap.Commit();
        }

        /// <summary>
        /// 检查主表记录非空
        /// </summary>
        /// <param name="rule"></param>
        private void CheckReqired(CartonRuleEditDTO rule)
        {
            //SKU_MUTEX SKU互斥
            //CARTON_FIRST 优先使用包装
            //SERVICE_PROVIDER_FIRST 优先使用服务商

            if (string.IsNullOrEmpty(rule.CARTON_RULE_ID))
            {
                // The fields are checked in order, ID first, then name, then size constraint. Only
                // the first missing field is reported.
                throw new BusinessException(string.Format("{0}{1}", C.R("CARTON_RULE_ID"), C.R("IS_NOT_NULL")));
            }
            if (string.IsNullOrEmpty(rule.CARTON_RULE_NAME))
            {
                throw new BusinessException(string.Format("{0}{1}", C.R("CARTON_RULE_NAME"), C.R("IS_NOT_NULL")));
            }
            if (string.IsNullOrEmpty(rule.SIZE_CONSTRAINT))
            {
                throw new BusinessException(string.Format("{0}{1}", C.R("SIZE_CONSTRAINT"), C.R("IS_NOT_NULL")));
            }
        }

        /// <summary>
        /// 检查详细表记录非空
        /// </summary>
        /// <param name="detail"></param>
        private void CheckRequired(CartonRuleDetailEditDTO detail)
        {
            //必填校验
            if (string.IsNullOrEmpty(detail.CARTON_RULE_ID))
            {
                // The rule ID and carton ID form the key of the detail, so both are required
                // before any lookup.
                throw new BusinessException(string.Format("{0}{1}", C.R("CARTON_RULE_ID"), C.R("IS_NOT_NULL")));
            }
            if (string.IsNullOrEmpty(detail.CARTON_ID))
            {
                throw new BusinessException(string.Format("{0}{1}", C.R("CARTON_ID"), C.R("IS_NOT_NULL")));
            }

            //条件校验
            if (string.IsNullOrEmpty(detail.SKU_ID)
                && string.IsNullOrEmpty(detail.SKU_GROUP1)
                && string.IsNullOrEmpty(detail.SKU_CLASS_ID)
                && string.IsNullOrEmpty(detail.LIEF_CYCLE)
                && string.IsNullOrEmpty(detail.FREIGHT_CLASS_SC)
                && string.IsNullOrEmpty(detail.SKU_FEATURES)
                && string.IsNullOrEmpty(detail.TEMPERATURE_PSC)
                && string.IsNullOrEmpty(detail.CONSTRAINTS_ID))
            {
                // A detail must set at least one of its eight matching conditions: SKU, group,
                // class, life cycle, freight class, features, temperature or constraint ID. If all
                // eight are empty, it throws.
                throw new BusinessException(C.R("CARTON_RULE_BIZ_MSG_01"));
            }
        }

        /// <summary>
        /// 检查记录是否存在
        /// </summary>
        private void CheckExist()
        {
            // Relies on Init having just loaded rule. A null rule means the ID was not found.
            if (rule == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("CARTON_RULE_ID"), ruleId));
            }
        }

        /// <summary>
        /// 检查详细表记录是否存在
        /// </summary>
        private void CheckDetailExist()
        {
            // Relies on InitDetail having just loaded detail for ruleId, cartonId and lineId.
            // These values fill the message.
            if (detail == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}{4}[{5}]不存在或已删除"),
                    C.R("CARTON_RULE_ID"), ruleId
                    , C.R("CARTON_ID"), cartonId, C.R("LINE_ID"), lineId));
            }
        }

        /// <summary>
        /// 检查记录是否已存在
        /// </summary>
        private void CheckAleadyExist()
        {
            // The reverse of CheckExist: Create may go on only when Init found no rule with this
            // ID.
            if (rule != null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]已存在"), C.R("CARTON_RULE_ID"), ruleId));
            }
        }
    }
}
