using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.ReceivingStrategy
{
    /// <summary>
    /// 收货验证组件
    /// </summary>
    public class ReceivingStrategyValidationBuilder
    {
        /// <summary>
        /// Holds no state; construction only.
        /// </summary>
        public ReceivingStrategyValidationBuilder()
        {
        }

        /// <summary>
        /// The receiving strategies (every ReceivingStrategyValidation of this assembly, as
        /// OutboundStrategyValidationBuilder collects the outbound ones), each set up with the rule,
        /// the histories, sku / sku rule and the prompt option. A strategy that another one includes
        /// (IsIncludeStrategy / IncludeStrategy) is dropped, and so is the shelf-life one unless
        /// isIncludeShelfLife. Each strategy's Check decides from the rule whether it applies.
        /// </summary>
        public static ReceivingStrategyValidation[] Builder(IWmsWorkContext unity, validation_in_rule_detail rule, List<receipt_detail_history> histories,
            bool isIncludeShelfLife, sku sku, sku_rule skuRule, string promptOptions)
        {
            var validations = new List<ReceivingStrategyValidation>();
            foreach (var type in typeof(ReceivingStrategyValidation).Assembly.GetTypes()
                .Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(ReceivingStrategyValidation)) && t.GetConstructor(new[] { typeof(IWmsWorkContext) }) != null))
            {
                var validation = (ReceivingStrategyValidation)Activator.CreateInstance(type, unity);
                if (!isIncludeShelfLife && validation.Strategy == SCM.WMS7.DTO.Enum.ReceivingStrategy.ShelfLifeCheck)
                {
                    continue;
                }
                validation.SetRule(rule);
                validation.SetHistory(histories);
                validation.SetRelatedData(sku, skuRule);
                validation.SetPromptOptions(promptOptions);
                validations.Add(validation);
            }
            var included = validations.Where(v => validations.Any(o => !ReferenceEquals(o, v) && (o.IsIncludeStrategy(v) || o.IncludeStrategy() == v.Strategy))).ToList();
            return validations.Except(included).ToArray();
        }
    }
}
