/*
 * Base class for consumables generators, which turn searched business rows into
 * consumables_history rows. A caller first gives a rule setting and rule line through SetRule,
 * then runs SearchDetails, ConstraintFilter and Generate; the subclass supplies the search, the
 * constraint lookup and the row building. ConstraintFilter builds the CONSTRAINT_ID condition from
 * the setting and passes it to the subclass's SearchConstraintFilter. CommmonGenerateData fills
 * the fields every row shares, taking them from the carton info when it is set and otherwise from
 * the setting. GenerateCartonSelfInfo makes a single row from the carton info and then clears it,
 * so carton info applies to one row only.
 */
using Dapper;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace SCM.WMS7.Service.Consumables.ConsumablesGenerate
{
    /// <summary>
    /// 耗材出库 接口实现
    /// </summary>
    public abstract class ConsumablesGenerate : IConsumablesGenerate
    {
        /// <summary>
        /// Work context; the constructor uses it to resolve BaseService.
        /// </summary>
        IWmsWorkContext unity;

        protected BaseService baseService;
        /// <summary>
        /// Rule setting and rule line given by SetRule; ConstraintFilter and CommmonGenerateData
        /// read them without null checks, so SetRule must come first.
        /// </summary>
        protected consumables_match_rule_setting setting;
        protected consumables_match_rule_detail ruleDetail;
        /// <summary>
        /// When non-null, it replaces the setting's owner, consumables id and name in
        /// CommmonGenerateData, and it forces CONSUMP_CONFIRM to "Y"; GenerateCartonSelfInfo sets
        /// it back to null.
        /// </summary>
        protected CartonSelfInfo cartonSelfInfo;//包材属性 用于所需要的指定条件

        protected ConsumablesGenerate(IWmsWorkContext unity)
        {
            this.unity = unity;
            baseService = unity.Resolve<BaseService>();
        }

        public abstract IList SearchDetails(QueryModel search);

        /// <summary>
        /// 查询约束过滤数据
        /// </summary>
        public abstract IList SearchConstraintFilter(QueryModel query, IList datas);

        /// <summary>
        /// 生成耗材出库作业历史的数据
        /// </summary>
        public abstract List<consumables_history> Generate(IList datas);

        /// <summary>
        /// 设置规则明细 子类来使用规则明细的数据
        /// </summary>
        public void SetRule(consumables_match_rule_setting setting, consumables_match_rule_detail ruleDetail)
        {
            // Overwrites the previous setting and line, so one generator instance can be reused
            // for each setting in turn.
            this.setting = setting;
            this.ruleDetail = ruleDetail;
        }

        /// <summary>
        /// 设置包材属性
        /// </summary>
        public void SetCartonSelfInfo(CartonSelfInfo cartonSelfInfo)
        {
            this.cartonSelfInfo = cartonSelfInfo;
        }

        /// <summary>
        /// 约束过滤数据
        /// </summary>
        public IList ConstraintFilter(IList datas)
        {
            QueryModel query = new QueryModel();
            List<string> constraintId = new List<string>();
            // The order constraint is added whenever it is set; an empty id adds nothing.
            if (!string.IsNullOrEmpty(setting.ORDER_CONSTRAINT_ID))
            {
                constraintId.Add(setting.ORDER_CONSTRAINT_ID);
            }
            // The SKU constraint is skipped when the match type is 包材需求关系; e.g. both ids set and
            // another match type gives a two-id list, while with that match type only the order id
            // is kept.
            if (!string.IsNullOrEmpty(setting.SKU_CONSTRAINT_ID) && setting.CONSUMABLES_MATCH_TYPE != MatchType.包材需求关系.OrdinalCode())
            {
                constraintId.Add(setting.SKU_CONSTRAINT_ID);
            }

            // The value is the whole id list, matched with STRICT_CONTAIN.
            query.Items.Add(new ConditionItem
            {
                Field = "CONSTRAINT_ID",
                Method = QueryMethod.STRICT_CONTAIN,
                Value = constraintId
            });
            // The actual lookup and filtering of the data are left to the subclass.
            return SearchConstraintFilter(query, datas);
        }

        /// <summary>
        /// 常用生成数据的字段方法
        /// </summary>
        public consumables_history CommmonGenerateData()
        {
            // CONSUMP_CONFIRM is "N" only when IS_SUB_INV_QTY is "Y" and no carton info is set;
            // e.g. "Y" with carton info gives "Y", and "N" always gives "Y".
            var generateData = new consumables_history
            {
                GUID = CommonMethod.GenerateGUID(),
                OWNER_ID = cartonSelfInfo == null ? setting.CONSUMABLES_OWNER_ID : cartonSelfInfo.OWNER_ID,
                BUSINESS_TYPE = ruleDetail.CONSUMABLES_REGIRST_PROCESS,
                CONSUMABLES_ID = cartonSelfInfo == null ? setting.CONSUMABLES_ID : cartonSelfInfo.CARTON_NO,
                CONSUMABLES_NAME = cartonSelfInfo == null ? setting.CONSUMABLES_NAME : cartonSelfInfo.CARTON_TYPE,
                RULE_SET_ID = setting.GUID,
                IS_SUB_INV_QTY = setting.IS_SUB_INV_QTY,
                CONSUMP_CONFIRM = setting.IS_SUB_INV_QTY != "Y" || cartonSelfInfo != null ? "Y" : "N",//如果配置项为不扣减操作台数量，就默认直接是Y 如果配置项是扣减操作台数量 也有可能是Y
                CONSUMABLES_MATCH_RULE_ID = setting.CONSUMABLES_MATCH_RULE_ID
            };
            return generateData;
        }

        /// <summary>
        /// 作业包材时，生成记录
        /// </summary>
        public consumables_history GenerateCartonSelfInfo()
        {
            // Each carton produces one row of quantity 1.
            var generateQty = 1;
            var generateData = CommmonGenerateData();
            // Requires carton info from SetCartonSelfInfo; it is dereferenced without a check.
            generateData.CARTON_NO = cartonSelfInfo.CARTON_NO;
            generateData.ORDER_ID = cartonSelfInfo.ORDER_ID;
            generateData.USE_QTY = generateQty;

            baseService.AutoFillModelData(generateData);

            //清空包材属性
            ReSetCartonSelfInfo();

            return generateData;
        }

        /// <summary>
        /// 重置，包材属性
        /// </summary>
        void ReSetCartonSelfInfo()
        {
            // After this, CommmonGenerateData falls back to the setting's owner and consumables
            // fields.
            cartonSelfInfo = null;
        }
    }
}
