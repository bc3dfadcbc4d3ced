/*
 * Manages exit assignment rules and their numbered detail lines: paged and by-key lookups, plus
 * create, edit and delete at both levels. Each write method first runs the required-field checks
 * where it has any. It then calls Init to load the current rule into the shared rule and ruleId
 * fields, and an existence check on those fields decides whether to go on. Entities are built or
 * updated from edit DTOs with WmsAutoMapper and passed through CommonMethod.ConvertNULL and
 * BaseService.AutoFillModelData. They are then written and committed through the lazily created
 * unit-of-work wrapper. Detail line numbers continue from the highest stored LINE_ID of the same
 * rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;

namespace SCM.WMS7.Service.Setting
{
    /// <summary>
    /// 自定义出库分配策略
    /// </summary>
    public partial class ExitAssignRuleService : IExitAssignRuleService
    {
        private IWmsWorkContext unity;

        /// <summary>
        /// 基础仓储
        /// </summary>
        private CrudRepositoryBase repo;

        /// <summary>
        /// 工作单元
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> unitofWorkWrap;
        /// <summary>
        /// Created on first use and reused afterwards; every write method in this class commits
        /// through this instance.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> UnitofWorkWrap => unitofWorkWrap ??= new UnitOfWorkWrap<scmwmsContext>();

        /// <summary>
        /// 公共服务
        /// </summary>
        private BaseService baseService;
        /// <summary>
        /// Created on first use; every create and edit passes its entity through it before saving.
        /// </summary>
        private BaseService BaseService => baseService ??= new BaseService();

        /// <summary>
        /// 工作单元
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;

        /// <summary>
        /// 当前自定义出库分配策略
        /// </summary>
        private exit_assign_rule rule;
        /// <summary>
        /// 当前自定义出库分配策略id
        /// </summary>
        private string ruleId;

        /// <summary>
        /// 自定义出库分配策略
        /// </summary>
        private List<exit_assign_rule> rules;

        /// <summary>
        /// 当前自定义出库分配策略明细
        /// </summary>
        private exit_assign_rule_detail detail;

        /// <summary>
        /// 自定义出库分配策略明细
        /// </summary>
        private List<exit_assign_rule_detail> details;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="unitOfWork"></param>
        /// <param name="unity"></param>
        /// <param name="repo"></param>
        public ExitAssignRuleService(UnitOfWorkWrap<scmwmsContext> unitOfWork, IWmsWorkContext unity,
            CrudRepositoryBase repo, Common.Cache.CacheParterData cacheParterData)
        {
            this.unitOfWork = unitOfWork;
            // repo serves all reads and the Update calls and the detail insert, while commits go
            // through UnitofWorkWrap.
            this.repo = repo;
            this.unity = unity;
        }
        #region 查询方法
        /// <summary>
        /// 查询出库规则
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<exit_assign_rule> Search(SearchParameters searchParameters)
        {
            // Paging, filtering and ordering come from searchParameters; ToList runs the query at
            // once so callers get a finished list.
            return repo.GetByPage<exit_assign_rule>(searchParameters).ToList();
        }

        /// <summary>
        /// 查询出库规则明细
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<exit_assign_rule_detail> SearchDetail(SearchParameters searchParameters)
        {
            return repo.GetByPage<exit_assign_rule_detail>(searchParameters).ToList();
        }

        /// <summary>
        /// 出库权重规则
        /// </summary>
        /// <param name="ruleId"></param>
        /// <returns></returns>
        public exit_assign_rule Get(string ruleId)
        {
            // Init stores this result, and the existence checks treat null as "no such rule".
            return repo.GetByID<exit_assign_rule>(ruleId);
        }

        /// <summary>
        /// 明细查询
        /// </summary>
        /// <param name="ruleId"></param>
        /// <returns></returns>
        public List<exit_assign_rule_detail> GetDetails(string ruleId)
        {
            // Returns every detail line of one rule, whatever its IS_ACTIVE value; DeleteDetails
            // uses it to collect the rows to remove.
            return repo.GetByQuery<exit_assign_rule_detail>(n => n.EXIT_ASSIGN_RULE_ID == ruleId);
        }

        /// <summary>
        /// 明细查询
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public exit_assign_rule_detail GetDetail(string guid)
        {
            // Details are looked up by GUID alone, the value CreateDetail generates and returns.
            return repo.GetByID<exit_assign_rule_detail>(guid);
        }

        /// <summary>
        /// 根据出库规则ID查询自定义出库分配策略行号
        /// </summary>
        /// <param name="ruleId"></param>
        /// <returns></returns>
        public Decimal GetMaxLineId(string ruleId)
        {
            // Loads the rule so GenerateDetailMaxLineId can filter on its id; an unknown ruleId
            // yields zero instead of an exception.
            Init(ruleId);
            if (this.rule == null)
            {
                return Decimal.Zero;
            }
            return this.GenerateDetailMaxLineId();
        }

        /// <summary>
        /// 获取规则明细ID的最大值
        /// </summary>
        /// <returns>返回Null或MaxID</returns>
        private decimal? GetDetailMaxLineId()
        {
            // Reads this.rule, so Init must have loaded an existing rule first. Sorting descending
            // and taking the first LINE_ID yields the maximum, or the type's default when the rule
            // has no lines.
            return repo.GetQueryableByQuery<exit_assign_rule_detail>(n => n.EXIT_ASSIGN_RULE_ID == this.rule.EXIT_ASSIGN_RULE_ID)
                .OrderByDescending(n => n.LINE_ID).Select(n => n.LINE_ID).FirstOrDefault();
        }

        #region 设置默认值
        /// <summary>
        /// 设置默认值
        /// </summary>
        /// <param name="rule"></param>
        private void SetDefault(ExitAssignRuleEditDTO rule)
        {
            // A null or empty IS_ACTIVE is saved as "N" rather than left blank; any value the
            // caller sent is kept.
            if (String.IsNullOrEmpty(rule.IS_ACTIVE))
            {
                rule.IS_ACTIVE = "N";
            }
        }

        /// <summary>
        /// 设置默认值
        /// </summary>
        /// <param name="ruleDetail"></param>
        private void SetDefault(ExitAssignRuleDetailEditDTO ruleDetail)
        {
            if (String.IsNullOrEmpty(ruleDetail.IS_ACTIVE))
            {
                ruleDetail.IS_ACTIVE = "N";
            }
        }
        #endregion
        #endregion

        #region 自定义出库分配策略新增、编辑、删除
        /// <summary>
        /// 填充出库权重规则
        /// </summary>
        /// <param name="ruleId"></param>
        public void Init(string ruleId)
        {
            // rule and ruleId are shared state: the Check methods and GetDetailMaxLineId read
            // them, and each public write overwrites them, so an operation must call Init before
            // any of those checks.
            this.ruleId = ruleId;
            this.rule = this.Get(ruleId);
        }

        /// <summary>
        /// 填充出库权重规则明细
        /// </summary>
        /// <param name="guid"></param>
        private void InitDetail(string guid)
        {
            // Loads the detail into the shared detail field, which CheckDetailExist and the later
            // map or delete read.
            this.detail = this.GetDetail(guid);
        }

        /// <summary>
        /// 创建出库权重规则
        /// </summary>
        /// <param name="rule"></param>
        public void Create(ExitAssignRuleEditDTO rule)
        {
            //非空验证
            CheckReqired(rule);
            // Loads any rule with this id so CheckAleadyExist can reject a duplicate key before
            // anything is inserted.
            this.Init(rule.EXIT_ASSIGN_RULE_ID);
            //判断出库权重规则是否已经存在
            CheckAleadyExist();
            this.SetDefault(rule);
            // Replaces the loaded (null) rule with a new entity built from the DTO; mapping comes
            // after SetDefault so the defaulted IS_ACTIVE is copied.
            this.rule = WmsAutoMapper.Mapper.Map<ExitAssignRuleEditDTO, exit_assign_rule>(rule);
            CommonMethod.ConvertNULL(this.rule, true);
            BaseService.AutoFillModelData(this.rule);
            UnitofWorkWrap.Insert(this.rule);
            // Every check throws before Insert is reached, so a rejected call queues nothing.
            UnitofWorkWrap.Commit();
        }

        /// <summary>
        /// 编辑出库权重规则
        /// </summary>
        /// <param name="rule"></param>
        public void Edit(ExitAssignRuleEditDTO rule)
        {
            //非空验证
            CheckReqired(rule);
            // Edit needs the stored rule, so CheckExist throws for an unknown id instead of
            // creating a new rule.
            this.Init(rule.EXIT_ASSIGN_RULE_ID);
            //判断出库权重规则是否已经存在
            CheckExist();
            this.SetDefault(rule);
            // Maps onto the loaded entity in place, so it keeps its identity and any values the
            // mapping does not set.
            WmsAutoMapper.Mapper.Map<ExitAssignRuleEditDTO, exit_assign_rule>(rule, this.rule);
            CommonMethod.ConvertNULL(this.rule, true);
            BaseService.AutoFillModelData(this.rule);
            this.repo.Update(this.rule);
            UnitofWorkWrap.Commit();
        }

        /// <summary>
        /// 删除出库权重规则
        /// </summary>
        /// <param name="ruleId"></param>
        public void Delete(string ruleId)
        {
            // The rule is loaded and checked first because the delete needs the stored entity; an
            // unknown id throws rather than doing nothing.
            this.Init(ruleId);
            //判断出库权重规则是否已经存在
            this.CheckExist();
            UnitofWorkWrap.Delete(this.rule);
            UnitofWorkWrap.Commit();
        }

        /// <summary>
        /// 创建明细数据
        /// </summary>
        /// <param name="ruleDetail"></param>
        public string CreateDetail(ExitAssignRuleDetailEditDTO ruleDetail)
        {
            //非空校验
            CheckReqired(ruleDetail);
            //初始化数据
            Init(ruleDetail.EXIT_ASSIGN_RULE_ID);
            //规则必须先存在
            CheckExist();
            //出库检查
            CheckOutLoc(ruleDetail);
            SetDefault(ruleDetail);
            // Set on the DTO before mapping so the entity receives it, replacing any LINE_ID the
            // caller sent; with a current maximum of 3 the new line gets 4.
            ruleDetail.LINE_ID = GenerateDetailMaxLineId();
            // A fresh GUID becomes the key that GetDetail, EditDetail and DeleteDetail later look
            // up; it is also the return value.
            ruleDetail.GUID = CommonMethod.GenerateGUID();
            detail = WmsAutoMapper.Mapper.Map<ExitAssignRuleDetailEditDTO, exit_assign_rule_detail>(ruleDetail);
            CommonMethod.ConvertNULL(this.detail, true);
            BaseService.AutoFillModelData(detail);
            this.repo.Insert(detail);
            UnitofWorkWrap.Commit();
            return this.detail.GUID;
        }

        /// <summary>
        /// 自定义出库分配策略明细的行号
        /// </summary>
        /// <returns></returns>
        private Decimal GenerateDetailMaxLineId()
        {
            // GetValueOrDefault turns "no lines yet" into 0, so the first line of a rule is
            // numbered 1.
            return this.GetDetailMaxLineId().GetValueOrDefault() + Decimal.One;
        }

        /// <summary>
        /// 编辑明细数据
        /// </summary>
        /// <param name="ruleDetail"></param>
        public void EditDetail(ExitAssignRuleDetailEditDTO ruleDetail)
        {
            CheckReqired(ruleDetail);
            this.Init(ruleDetail.EXIT_ASSIGN_RULE_ID);
            this.CheckExist();
            // The OUT_LOC check runs before the detail is loaded, so an invalid OUT_LOC is
            // rejected even when the GUID is unknown.
            CheckOutLoc(ruleDetail);
            // The detail is found by GUID only; the parent rule id from the DTO has already been
            // checked for existence.
            this.InitDetail(ruleDetail.GUID);
            this.CheckDetailExist();

            this.SetDefault(ruleDetail);
            // Updates the loaded detail in place instead of creating a new row.
            WmsAutoMapper.Mapper.Map<ExitAssignRuleDetailEditDTO, exit_assign_rule_detail>(ruleDetail, detail);
            CommonMethod.ConvertNULL(this.detail, true);
            BaseService.AutoFillModelData(this.detail);
            repo.Update(this.detail);
            UnitofWorkWrap.Commit();
        }

        /// <summary>
        /// 批量删除明细
        /// </summary>
        /// <param name="ruleId"></param>
        public void DeleteDetails(string ruleId)
        {
            this.Init(ruleId);
            this.CheckExist();
            var details = GetDetails(ruleId);
            // The delete is queued only when rows exist; Commit runs in both cases.
            if (details.Count > 0)
            {
                UnitofWorkWrap.Delete(details);
            }
            UnitofWorkWrap.Commit();
        }

        /// <summary>
        ///  删除明细
        /// </summary>
        /// <param name="guid"></param>
        public void DeleteDetail(string guid)
        {
            // The GUID is the only input, so the detail is loaded first; its EXIT_ASSIGN_RULE_ID
            // then loads the parent, which must still exist for the delete to go ahead.
            this.InitDetail(guid);
            this.CheckDetailExist();
            this.Init(detail.EXIT_ASSIGN_RULE_ID);
            this.CheckExist();
            UnitofWorkWrap.Delete(detail);
            UnitofWorkWrap.Commit();
        }

        /// <summary>
        /// 基本信息非空验证
        /// </summary>
        /// <param name="rule"></param>
        private void CheckReqired(ExitAssignRuleEditDTO rule)
        {
            // Checks run in field order and stop at the first empty one, so a call reports only
            // one missing field.
            if (String.IsNullOrEmpty(rule.EXIT_ASSIGN_RULE_ID))
            {
                throw new BusinessException(String.Format(C.R("{0}不能为空"), C.R("EXIT_ASSIGN_RULE_ID")));
            }
            if (String.IsNullOrEmpty(rule.EXIT_ASSIGN_RULE_NAME))
            {
                throw new BusinessException(String.Format(C.R("{0}不能为空"), C.R("EXIT_ASSIGN_RULE_NAME")));
            }
        }

        /// <summary>
        /// 基本信息非空验证
        /// </summary>
        /// <param name="ruleDetail"></param>
        private void CheckReqired(ExitAssignRuleDetailEditDTO ruleDetail)
        {
            // A detail line needs its parent id plus ASSIGN_DIMENSION and ASSIGN_STRATEGY; null
            // and "" fail, but a whitespace-only value passes because IsNullOrEmpty is used.
            if (String.IsNullOrEmpty(ruleDetail.EXIT_ASSIGN_RULE_ID))
            {
                throw new BusinessException(String.Format(C.R("{0}不能为空"), C.R("EXIT_ASSIGN_RULE_ID")));
            }
            if (String.IsNullOrEmpty(ruleDetail.ASSIGN_DIMENSION))
            {
                throw new BusinessException(String.Format(C.R("{0}不能为空"), C.R("ASSIGN_DIMENSION")));
            }
            if (String.IsNullOrEmpty(ruleDetail.ASSIGN_STRATEGY))
            {
                throw new BusinessException(String.Format(C.R("{0}不能为空"), C.R("ASSIGN_STRATEGY")));
            }
        }

        /// <summary>
        /// 数据存在性验证
        /// </summary>
        private void CheckAleadyExist()
        {
            // Used only by Create: a non-null loaded rule means the id is already taken.
            if (this.rule != null)
            {
                throw new BusinessException(String.Format(C.R("{0}[{1}]已存在"), C.R("EXIT_ASSIGN_RULE_ID"), this.ruleId));
            }
        }

        /// <summary>
        /// 数据存在性验证
        /// </summary>
        private void CheckExist()
        {
            // Guards every edit and delete; the message shows ruleId, the id passed to the last
            // Init.
            if (this.rule == null)
            {
                throw new BusinessException(String.Format(C.R("{0}[{1}]不存在或已删除"), C.R("EXIT_ASSIGN_RULE_ID"), this.ruleId));
            }
        }

        /// <summary>
        /// 明细数据存在性验证
        /// </summary>
        private void CheckDetailExist()
        {
            if (this.detail == null)
            {
                throw new BusinessException(String.Format(C.R("{0}[{1}]{2}不存在或已删除"), C.R("EXIT_ASSIGN_RULE_ID"), this.ruleId, C.R("GUID")));
            }
        }

        /// <summary>
        /// 出库检查
        /// </summary>
        private void CheckOutLoc(ExitAssignRuleDetailEditDTO ruleDetail)
        {
            // With ASSIGN_STRATEGY "20", a comma in OUT_LOC means more than one exit location was
            // chosen, and that is rejected: "A,B" throws, while "A" or null passes. Other
            // strategies accept any OUT_LOC.
            if(ruleDetail.ASSIGN_STRATEGY == "20"
                && ruleDetail.OUT_LOC != null
                && ruleDetail.OUT_LOC.Contains(","))
            {
                throw new BusinessException(String.Format(C.R("{0}选择约束指派时出库口只能选择一个"), C.R("ASSIGN_STRATEGY")));
            }
        }
        #endregion
    }
}
