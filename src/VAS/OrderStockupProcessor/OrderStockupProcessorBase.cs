/*
 * Runs the common stock-up flow for every processor type. It checks that the owner's system
 * setting enables stock-up for the processor's production type and loads the owner's active
 * stock-up rule. It then hands the type code and the tracked fields to the strategy and returns
 * whatever the strategy generates. Subclasses only supply Type and may widen TrackFields.
 * SetStrategy must be called before Generate. stockupRuleId is shared state: Generate writes it,
 * and the rule check and TrackFields read it.
 */
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.Service.VAS.OrderStockupProcessor.Strategy;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework;


namespace SCM.WMS7.Service.VAS.OrderStockupProcessor
{
    public abstract class OrderStockupProcessorBase : IOrderStockupProcessor
    {
        protected readonly IWmsWorkContext workContext;
        protected CacheOwnerInfo ownerInfo;
        private CacheSysSetting sysSetting;
        private IOrderStockupStrategy strategy;
        protected CacheRuleInfo ruleInfo;
        protected string stockupRuleId;
        private List<string> trackFields;

        /// <summary>
        /// Holds the fields of the stock-up rule details flagged IS_STOCKUP_TRACKING Y. The list is
        /// built on first read from the rule id set in Generate and is then cached for the life of
        /// this instance, so later Generate calls for another owner reuse the first list.
        /// </summary>
        protected virtual List<string> TrackFields
        {
            get
            {
                if (trackFields == null)
                {
                    var details = ruleInfo.GetStockupRuleDetails(stockupRuleId);
                    this.trackFields = details.Where(n => n.IS_STOCKUP_TRACKING == "Y").Select(n => n.FIELD_ID).ToList();
                }
                return trackFields;
            }
        }

        protected OrderStockupProcessorBase(IWmsWorkContext workContext, CacheOwnerInfo ownerInfo, CacheRuleInfo ruleInfo, CacheSysSetting sysSetting)
        {
            this.workContext = workContext;
            this.ruleInfo = ruleInfo;
            this.ownerInfo = ownerInfo;
            this.sysSetting = sysSetting;
        }

        protected abstract ProductionType Type { get; }

        public void SetStrategy(IOrderStockupStrategy strategy)
        {
            this.strategy = strategy;
        }

        private void SetStockupRuleId(WaveOrderDistributeInfo processData)
        {
            var owner = ownerInfo.GetOwner(processData.OWNER_ID);
            this.stockupRuleId = owner.STOCKUP_RULE_ID;
        }

        private void CheckEnableOrderStockup(string ownerId)
        {
            var settingValue = sysSetting.GetSettingValueNew("SYS-10248", ownerId);
            // The setting is a comma-separated list of type codes, compared case-insensitively.
            // For example, a value of 'A,b' enables the codes 'a' and 'B'. An empty or missing
            // value enables no type.
            if (string.IsNullOrEmpty(settingValue) || !settingValue.ToLower().Split(',').Contains(Type.Code().ToLower()))
            {
                throw new BusinessException(string.Format(C.R("系统设置[{0}]未开启{1}的备货模式"), "SYS-10248", C.R(Type.GetDescription())));
            }
        }

        private void CheckStockupRuleExist()
        {
            var rule = ruleInfo.GetStockupRule(stockupRuleId);
            var details = ruleInfo.GetStockupRuleDetails(stockupRuleId);

            // Fails when the owner has no rule, when the rule is inactive, or when the rule has no
            // detail rows.
            if (rule == null || rule.IS_ACTIVE != "Y")
            {
                throw new BusinessException(C.R("请设置货主的备货规则!"));
            }
            if (details.Count == 0)
            {
                throw new BusinessException(C.R("Outbound_000498"));
            }
        }

        public List<production_stockup_detail> Generate(WaveOrderDistributeInfo processData)
        {
            //备货模式是否开启
            CheckEnableOrderStockup(processData.OWNER_ID);

            //规则
            SetStockupRuleId(processData);
            //规则明细
            CheckStockupRuleExist();

            // Init has to come first, because the strategy stamps the stored type code on each
            // detail it builds.
            strategy.Init(Type.Code(), TrackFields);
            return strategy.Generate(processData);
        }
    }
}
