using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.Configration;
using SCM.Contract.WMS7.IService.Common;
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
        /// Builds the consumables history rows of a request by the rule's settings (CheckRuleData, the generators of
        /// IConsumablesGenerateFactory); what the request carries (ConsumablesHistoryGenrateData holds nothing: no rule,
        /// module or search) is shown nowhere, so the run is not written.
        /// </summary>
        public List<consumables_history> Generate(ConsumablesHistoryGenrateData request)
        {
            throw new System.NotSupportedException("GenerateConsumablesHistoryProcessor.Generate is not in this tree.");
        }
    }
}
