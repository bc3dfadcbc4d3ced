using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.Configration;
using SCM.Contract.WMS7.IService.Common;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache.Rule;
using SCM.WMS7.Service.Consumables.ConsumablesGenerate;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Consumables
{
    /// <summary>
    /// Decides whether a consumables match rule can be used for generating history.
    /// </summary>
    public class GenerateConsumablesHistoryProcessor : IGenerateConsumablesHistoryProcessor
    {
        IWmsWorkContext unity;
        CrudRepositoryBase repo;
        IConsumablesMatchRuleRelatedData ruleRelatedData;
        IConsumablesGenerateFactory generateFactory;

        /// <summary>The services its fields hold, from the container.</summary>
        public GenerateConsumablesHistoryProcessor(IWmsWorkContext unity, CrudRepositoryBase repo, IConsumablesMatchRuleRelatedData ruleRelatedData, IConsumablesGenerateFactory generateFactory)
        {
            this.unity = unity;
            this.repo = repo;
            this.ruleRelatedData = ruleRelatedData;
            this.generateFactory = generateFactory;
        }

        consumables_match_rule rule;//耗材匹配规则

        List<consumables_match_rule_detail> ruleDetails;//耗材匹配规则明细

        List<consumables_match_rule_setting> ruleSettings;//耗材匹配规则设定

        /// <summary>
        /// Usable only when the rule exists, is active ("Y"), and has at least one detail and one
        /// setting. ruleDetails and ruleSettings must not be null here.
        /// </summary>
        bool CheckRuleData()
        {
            var result = false;
            if (rule == null || rule?.IS_ACTIVE != "Y") return result;
            if (!ruleDetails.Any()) return result;
            if (!ruleSettings.Any()) return result;
            return true;
        }

        /// <summary>
        /// Builds the consumables history rows of a request by its rule (CheckRuleData: nothing when the rule is missing,
        /// inactive or without lines and settings): for each active line, the generator of the module it registers
        /// (IConsumablesGenerateFactory, by CONSUMABLES_REGIRST_PROCESS, the module's ordinal code as BUSINESS_TYPE keeps it)
        /// takes each of the line's settings in turn and makes their rows from the module's rows the request searches, as
        /// its steps run: SetRule, SearchDetails, ConstraintFilter, Generate.
        /// </summary>
        public List<consumables_history> Generate(ConsumablesHistoryGenrateData request)
        {
            ruleRelatedData.Register(request.CONSUMABLES_MATCH_RULE_ID, d => d.IS_ACTIVE == "Y");
            rule = ruleRelatedData.GetOrder();
            ruleDetails = ruleRelatedData.GetDetails();
            ruleSettings = ruleRelatedData.GetSettings();
            var result = new List<consumables_history>();
            if (!CheckRuleData())
            {
                return result;
            }
            foreach (var ruleDetail in ruleDetails)
            {
                var generate = generateFactory.Create((ConsumableModule)int.Parse(ruleDetail.CONSUMABLES_REGIRST_PROCESS));
                foreach (var setting in ruleSettings.Where(n => n.DETAIL_GUID == ruleDetail.GUID))
                {
                    generate.SetRule(setting, ruleDetail);
                    result.AddRange(generate.Generate(generate.ConstraintFilter(generate.SearchDetails(request.QueryModel ?? new QueryModel()))));
                }
            }
            return result;
        }
    }
}
