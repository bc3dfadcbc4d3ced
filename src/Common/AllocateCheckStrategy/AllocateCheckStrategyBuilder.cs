/*
 * Turns the comma-separated ALLOCATE_CHECK_STRATEGY codes on a rule into strategy instances. It
 * finds each class by reflection and hands it the same rule, SKU and allocation data.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.AllocateCheckStrategy
{
    /// <summary>
    /// 分配检查策略建造者
    /// </summary>
    public static class AllocateCheckStrategyBuilder
    {
        public static List<AllocateCheckStrategyAbstrator> Builder(IWmsWorkContext unity, allocate_rule_detail rule,
            string ownerId, string skuId, object allocateData)
        {
            var result = new List<AllocateCheckStrategyAbstrator>();
            if (rule != null && !string.IsNullOrEmpty(rule.ALLOCATE_CHECK_STRATEGY))
            {
                // Splits on commas and drops empty parts, so a stray or trailing comma adds no
                // entry; a part that is not a number makes Convert.ToInt32 throw.
                var values = rule.ALLOCATE_CHECK_STRATEGY.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var value in values)
                {
                    var sc = Convert.ToInt32(value);
                    // The class name is the enum member name plus "Strategy", looked up in this
                    // namespace without throwing and ignoring case. A code with no enum member
                    // formats as digits, finds no type, and is skipped.
                    var type = Type.GetType($"{typeof(AllocateCheckStrategyAbstrator).Namespace}.{(SCM.WMS7.DTO.Enum.AllocateCheckStrategy)sc}Strategy", false, true);

                    if (type != null)
                    {
                        // Each strategy class needs a public constructor taking IWmsWorkContext,
                        // because the work context is the only argument passed.
                        var v = Activator.CreateInstance(type, unity) as AllocateCheckStrategyAbstrator;
                        v.SetRule(rule);
                        v.SetSku(ownerId, skuId);
                        v.SetAllocateData(allocateData);
                        result.Add(v);
                    }
                }
            }
            // An empty list comes back when the rule is null or its strategy text is empty.
            return result;
        }
    }
}
