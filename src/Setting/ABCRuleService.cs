/*
 * Manages ABC classification rules and their numbered detail lines: reads go straight to the CRUD
 * repository, while each public write validates input and then ends by committing the unit-of-work
 * wrapper. Every public write first calls Init, which loads the rule into the shared fields
 * ruleId, rule and lineId. Detail writes then call InitDetail to load the detail line. The check
 * methods read those fields rather than parameters, so an instance holds per-call state and its
 * public methods must run one at a time. Creating or editing a rule also writes receipt-order and
 * shipping-order constraint detail rows through the constraint service and stores their generated
 * ids on the rule.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DBContext;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OutBound;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;


namespace SCM.WMS7.Service.Setting
{
    //ABC种别规则
    public partial class ABCRuleService : IABCRuleService
    {
        IWmsWorkContext unity;
        //CRUD操作类
        CrudRepositoryBase repo;
        //带回滚的SQL操作类
        UnitOfWorkWrap<scmwmsContext> unitofWorkWrap;
        /// <summary>
        /// Created lazily on first use and then reused by every later call on this instance.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> UnitofWorkWrap => unitofWorkWrap ??= new UnitOfWorkWrap<scmwmsContext>();
        //通用的service类
        BaseService baseService;
        private BaseService BaseService => baseService ??= new BaseService();
        /// <summary>
        /// Set by Init and InitDetail; the check methods and their error messages read these
        /// instead of taking parameters.
        /// </summary>
        string ruleId;
        decimal lineId;
        abc_rule rule;
        abc_rule_detail detail;
        IConstraintService constraintService;
        public ABCRuleService(IWmsWorkContext unity, CrudRepositoryBase repo, IConstraintService constraintService) => (this.unity, this.repo, this.constraintService) = (unity, repo, constraintService);
        /// <summary>
        /// Filled by GenerateConstraint and copied onto the entity by SetConstraintId; stays null
        /// when the DTO has no lines of that kind.
        /// </summary>
        string receiptConstaintId;
        string shippingOrderConstrantId;

        public List<abc_rule> Search(SearchParameters searchParameters)
        {
            return repo.GetByPage<abc_rule>(searchParameters).ToList();
        }
        public List<abc_rule_detail> SearchDetail(SearchParameters searchParameters)
        {
            return repo.GetByPage<abc_rule_detail>(searchParameters).ToList();
        }
        public abc_rule Get(string ruleId)
        {
            return repo.GetByID<abc_rule>(ruleId);
        }
        public List<abc_rule_detail> GetDetails(string ruleId)
        {
            return repo.GetByQuery<abc_rule_detail>(n => n.ABC_RULE_ID == ruleId, true, false);
        }
        public abc_rule_detail GetDetail(string ruleId,decimal lineId)
        {
            return repo.GetByID<abc_rule_detail>(ruleId, lineId);
        }
        decimal? GetDetailMaxLineId()
        {
            return repo.GetQueryableByQuery<abc_rule_detail>(n => n.ABC_RULE_ID == rule.ABC_RULE_ID)
                        .OrderByDescending(n => n.LINE_ID)
                        .Select(n => n.LINE_ID)
                        .FirstOrDefault();
        }
        /// <summary>
        /// Fills the DTO itself before it is mapped, so a blank IS_ACTIVE or IS_DEFAULT is stored
        /// as "N".
        /// </summary>
        private void SetDefault(ABCRuleEditDTO rule)
        {
            //是否启动时设置默认值
            if (string.IsNullOrEmpty(rule.IS_ACTIVE))
            {
                rule.IS_ACTIVE = "N";
            }
            //是否默认时设置默认值
            if (string.IsNullOrEmpty(rule.IS_DEFAULT))
            {
                rule.IS_DEFAULT = "N";
            }
            CommonMethod.ConvertNULL(rule, true);
        }
        /// <summary>
        ///初始化
        /// </summary>
        public void Init(string ruleId)
        {
            this.ruleId = ruleId;
            rule = Get(ruleId);
            // Resets lineId to 0, so CheckLevelExist treats only a line with id 0 as the current
            // row. New lines start at 1.
            lineId = new decimal();
        }
        void InitDetail(decimal lineId)
        {
            this.lineId = lineId;
            detail = GetDetail(rule.ABC_RULE_ID, lineId);
        }
        /// <summary>
        ///新建
        /// </summary>
        public void Create(ABCRuleEditDTO rule)
        {
            // The input checks run before Init. CheckAleadyExist then throws if Init found a
            // stored rule with this id. This leaves this.rule null until the mapping replaces it
            // with a new entity.
            CheckReqired(rule);
            CheckWeight(rule);
            Init(rule.ABC_RULE_ID);
            CheckAleadyExist();//检验是否已经存在
            SetDefault(rule);
            // Must run before the mapping because it only stores ids in fields. SetConstraintId
            // copies them onto the entity afterwards.
            GenerateConstraint(rule);
            this.rule = WmsAutoMapper.Mapper.Map<ABCRuleEditDTO, abc_rule>(rule);
            SetConstraintId();
            BaseService.AutoFillModelData(this.rule);
            UnitofWorkWrap.Insert(this.rule);
            UnitofWorkWrap.Commit();
        }
        /// <summary>
        /// 编辑
        /// </summary>
        public void Edit(ABCRuleEditDTO rule)
        {
            CheckReqired(rule);
            CheckWeight(rule);
            // Loads the stored rule so CheckExist can throw when it is missing, and so the mapping
            // below updates that entity in place.
            Init(rule.ABC_RULE_ID);
            CheckExist();
            SetDefault(rule);
            // Must run while this.rule still holds the stored constraint ids, before the mapping
            // and SetConstraintId overwrite them. The old constraint details are removed and a new
            // set is then generated.
            DeleteConstraint();
            GenerateConstraint(rule);      
            WmsAutoMapper.Mapper.Map(rule, this.rule);
            // If the edited DTO has no constraint lines of a kind, that id becomes null on the
            // rule.
            SetConstraintId();
            BaseService.AutoFillModelData(this.rule);
            repo.Update(this.rule);
            UnitofWorkWrap.Commit();
        }
        /// <summary>
        /// 删除约束
        /// </summary>
        void DeleteConstraint()
        {
            if (!string.IsNullOrEmpty(rule.RP_CONSTRAINT_ID))
            {
                constraintService.DeleteDetails(rule.RP_CONSTRAINT_ID);
            }
            if (!string.IsNullOrEmpty(rule.SO_CONSTRAINT_ID))
            {
                constraintService.DeleteDetails(rule.SO_CONSTRAINT_ID);
            }
        }
        void SetConstraintId()
        {
            rule.RP_CONSTRAINT_ID = receiptConstaintId;
            rule.SO_CONSTRAINT_ID = shippingOrderConstrantId;
        }
        /// <summary>
        /// 生成约束
        /// </summary>
        /// <param name="rule"></param>
        void GenerateConstraint(ABCRuleEditDTO rule)
        {
            // Clears both ids so values left over from an earlier call on this instance are not
            // reused.
            receiptConstaintId = null;
            shippingOrderConstrantId = null;
            // One id is generated per kind and stamped on every line of that kind. For example,
            // two receipt lines get the same id built from "RP-ORD" and the rule id. Each line's
            // table name is resolved against the abc_rule type.
            if (rule.ReceiptOrderConstraintDetails.Count > 0)
            {
                receiptConstaintId = constraintService.GenerateConstraintId("RP-ORD",rule.ABC_RULE_ID);
                Type[] types = { typeof(abc_rule) };
                foreach (var item in rule.ReceiptOrderConstraintDetails)
                {
                    item.CONSTRAINT_ID = receiptConstaintId;
                    item.TABLE_NAME_SC = CommonMethod.GetDBTableName(item.TABLE_FIELD, types);
                }
                constraintService.CreateDetails(rule.ReceiptOrderConstraintDetails);
            }
            if (rule.ShippingOrderConstraintDetails.Count > 0)
            {
                shippingOrderConstrantId = constraintService.GenerateConstraintId("SO-ORD", rule.ABC_RULE_ID);
                Type[] types = { typeof(abc_rule) };
                foreach (var item in rule.ShippingOrderConstraintDetails)
                {
                    item.CONSTRAINT_ID = shippingOrderConstrantId;
                    item.TABLE_NAME_SC = CommonMethod.GetDBTableName(item.TABLE_FIELD, types);
                }
                constraintService.CreateDetails(rule.ShippingOrderConstraintDetails);
            }          
        }
        /// <summary>
        /// 删除
        /// </summary>
        public void Delete(string ruleId)
        {
            Init(ruleId);
            CheckExist();   
            // Removes only the rule row; this method does not touch its detail lines or constraint
            // details.
            UnitofWorkWrap.Delete(rule);
            UnitofWorkWrap.Commit();
        }

        /// <summary>
        /// 创建ABC种别规则明细
        /// </summary>
        /// <param name="ruleDetail"></param>
        public decimal CreateDetail(ABCRuleDetailEditDTO ruleDetail)
        {
            CheckReqired(ruleDetail);
            // Value is safe here because CheckReqired has already rejected a null percent.
            CheckAccumulativePercent(ruleDetail.ABC_ACCUMULATIVE_TOTAL_PERCENT.Value);
            Init(ruleDetail.ABC_RULE_ID);
            CheckExist();
            // lineId is 0 after Init, so every stored line with this level counts as a duplicate.
            CheckLevelExist(ruleDetail.ABC_LEVEL);
            CheckAccumulativeTotalPercent(ruleDetail.ABC_ACCUMULATIVE_TOTAL_PERCENT.Value);
            ruleDetail.LINE_ID= GetDetailMaxLineId().GetValueOrDefault()+1;
            detail = WmsAutoMapper.Mapper.Map<ABCRuleDetailEditDTO, abc_rule_detail>(ruleDetail);
            BaseService.AutoFillModelData(detail);
            repo.Insert(detail);
            UnitofWorkWrap.Commit();
            // Returns the id assigned above so the caller can refer to the new line.
            return detail.LINE_ID;
        }

        /// <summary>
        ///修改ABC种别规则明细
        /// </summary>
        public void EditDetail(ABCRuleDetailEditDTO ruleDetail)
        {
            CheckReqired(ruleDetail);
            CheckAccumulativePercent(ruleDetail.ABC_ACCUMULATIVE_TOTAL_PERCENT.Value);
            Init(ruleDetail.ABC_RULE_ID);
            CheckExist();
            InitDetail(ruleDetail.LINE_ID.GetValueOrDefault());
            CheckDetailExist();
            CheckLevelExist(ruleDetail.ABC_LEVEL);
            CheckAccumulativeTotalPercent(ruleDetail.ABC_ACCUMULATIVE_TOTAL_PERCENT.Value);
            WmsAutoMapper.Mapper.Map(ruleDetail, detail);
            BaseService.AutoFillModelData(detail);         
            repo.Update(detail);
            UnitofWorkWrap.Commit();
        }

        public void DeleteDetails(string ruleId)
        {
            Init(ruleId);
            CheckExist();
            List<abc_rule_detail> details = GetDetails(ruleId);
            // The delete call is skipped for a rule with no lines, but the commit still runs.
            if (details.Count > 0)
            {
                UnitofWorkWrap.Delete(details);
            }
            UnitofWorkWrap.Commit();
        }

        public void DeleteDetail(string ruleId, decimal lineId)
        {
            Init(ruleId);
            CheckExist();
            InitDetail(lineId);
            CheckDetailExist();
            UnitofWorkWrap.Delete(detail);
            UnitofWorkWrap.Commit();
        }
        #region check
        /// <summary>
        /// 检验必传字段
        /// </summary>
        /// <param name="rule"></param>
        void CheckReqired(ABCRuleEditDTO rule)
        {
            if (string.IsNullOrEmpty(rule.ABC_RULE_ID))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("ABC_RULE_ID")));
            }
            if (string.IsNullOrEmpty(rule.ABC_RULE_NAME))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("ABC_RULE_NAME")));
            }
            // Every weight may be null individually, but at least one of the five must be given.
            if (rule.ABC_PICK_FREQUENCY_WEIGHT == null && rule.ABC_SHIPPED_QTY_WEIGHT == null && rule.ABC_INVENTORY_ROTATION_WEIGHT == null && rule.ABC_SUBSCRIBE_COUNT_WEIGHT == null && rule.ABC_REPLENISH_FREQUENCY_WEIGHT == null)
            {
                throw new BusinessException(string.Format(C.R("{0},{1},{2},{3},{4}不能全部为空"), C.R("ABC_PICK_FREQUENCY_WEIGHT"), C.R("ABC_SHIPPED_QTY_WEIGHT"), C.R("ABC_INVENTORY_ROTATION_WEIGHT"),
                    C.R("ABC_SUBSCRIBE_COUNT_WEIGHT"), C.R("ABC_REPLENISH_FREQUENCY_WEIGHT")));
            }          
        }
        /// <summary>
        /// 检验必传字段
        /// </summary>
        /// <param name="detail"></param>
        void CheckReqired(ABCRuleDetailEditDTO detail)
        {
            if (string.IsNullOrEmpty(detail.ABC_LEVEL))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("ABC_LEVEL")));
            }
            if (detail.ABC_ACCUMULATIVE_TOTAL_PERCENT == null)
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("ABC_ACCUMULATIVE_TOTAL_PERCENT")));
            }
        }
        ///  <summary>
        /// 检验权重
        /// </summary>
        /// <param name="rule"></param>
        void CheckWeight(ABCRuleEditDTO rule)
        {
            // For the Ordinal cycle type the weights are not summed, so any combination that
            // passed CheckReqired is accepted.
            if (AbcCycleType.Ordinal.Ordinal().ToString() == rule.ABC_CYCLE_TYPE)
            {
                return;
            }
            // Missing weights count as 0. For example, 40, 30, null, 20 and 10 sum to 100 and
            // pass, while 40, 30 and 20 alone sum to 90 and throw.
            if ((rule.ABC_PICK_FREQUENCY_WEIGHT.GetValueOrDefault()+
                rule.ABC_SHIPPED_QTY_WEIGHT.GetValueOrDefault()+
                rule.ABC_INVENTORY_ROTATION_WEIGHT.GetValueOrDefault()+
                rule.ABC_SUBSCRIBE_COUNT_WEIGHT.GetValueOrDefault()+
                rule.ABC_REPLENISH_FREQUENCY_WEIGHT.GetValueOrDefault()) != 100.0M)
            {
                throw new BusinessException(string.Format(C.R("{0},{1},{2},{3},{4}所填数字总和必须等于100"), C.R("ABC_PICK_FREQUENCY_WEIGHT"),
                    C.R("ABC_SHIPPED_QTY_WEIGHT"), C.R("ABC_INVENTORY_ROTATION_WEIGHT"),
                    C.R("ABC_SUBSCRIBE_COUNT_WEIGHT"), C.R("ABC_REPLENISH_FREQUENCY_WEIGHT")));
            }
        }
      
        /// <summary>
        /// Used after Init for edit and delete paths; Create uses the opposite check,
        /// CheckAleadyExist.
        /// </summary>
        void CheckExist()
        {
            if (rule == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("ABC_RULE_ID"), ruleId));
            }
        }
        /// <summary>
        /// 检验ABC种别规则明细是否存在
        /// </summary>
        void CheckDetailExist()
        {
            if (detail == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]不存在或已删除"), C.R("ABC_RULE_ID"), ruleId,C.R("LINE_ID"),lineId));
            }
        }
        void CheckAleadyExist()
        {
            if (rule != null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]已存在"), C.R("ABC_RULE_ID"), ruleId));
            }
        }
        /// <summary>
        /// 检验累计百分比必须大于0
        /// </summary>
        void CheckAccumulativePercent(decimal accumulativeTotalPercent)
        {
            // Together with CheckAccumulativeTotalPercent, this gives the valid range (0, 100]. So
            // 100 passes, while 0, -5 and 100.5 are rejected.
            if (accumulativeTotalPercent <= 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}必须大于0[{3:N}]"), C.R("ABC_RULE_ID"), ruleId,
                    C.R("ABC_ACCUMULATIVE_TOTAL_PERCENT"),accumulativeTotalPercent));
            }
        }
        /// <summary>
        /// 检验ABC种别在规则中唯一(编辑时不比较当前行)
        /// </summary>
        void CheckLevelExist(string level)
        {
            // Reloads the rule's lines from the repository on each call and compares the levels as
            // exact strings, so "a" and "A" count as different levels.
            if (GetDetails(rule.ABC_RULE_ID).Any(n => n.LINE_ID != lineId && Convert.ToString(n.ABC_LEVEL) == level))
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]已存在"), C.R("ABC_LEVEL"), level));
            }
        }
        /// <summary>
        /// 检验累计百分比不能大于100
        /// </summary>
        void CheckAccumulativeTotalPercent(decimal accumulativeTotalPercent)
        {
            if (accumulativeTotalPercent > 100)
            {
                throw new BusinessException(string.Format(C.R("{0}不能大于{1}"), C.R("ABC_ACCUMULATIVE_TOTAL_PERCENT"), 100));
            }
        }
        #endregion
    }
}
