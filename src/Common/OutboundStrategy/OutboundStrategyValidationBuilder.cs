/*
 * Creates the outbound strategy checks for one order detail by reflection over every concrete
 * subclass of OutboundStrategyValidation in the same assembly, so a new strategy class is picked
 * up without any registration. Each such type needs a public constructor taking the work context,
 * rule, detail and picks, which Activator.CreateInstance invokes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.OutboundStrategy
{
    /// <summary>
    /// 出库策略构造函数
    /// </summary>
    public class OutboundStrategyValidationBuilder
    {
        /// <summary>
        /// Every outbound strategy that applies at step, minus the disabled ones; when strategies is
        /// given, only those listed. Each gets relatedData before it is returned.
        /// </summary>
        public static List<OutboundStrategyValidation> Builder(int step, IWmsWorkContext unity, validation_ot_rule_detail rule, shipping_order_detail detail,
            List<shipping_pick_detail> picks, ShippingOrderRelatedData relatedData, ValidationDisabled disabledValidation = null, List<SCM.WMS7.DTO.Enum.OutboundStrategy> strategies = null)
        {
            var validations = new List<OutboundStrategyValidation>();
            foreach (var type in typeof(OutboundStrategyValidation).Assembly.GetTypes().Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(OutboundStrategyValidation))))
            {
                // Disabled types are skipped before construction, so their constructors never run.
                if (disabledValidation != null && disabledValidation.IsDisabled(type)) continue;
                var validation = (OutboundStrategyValidation)Activator.CreateInstance(type, unity, rule, detail, picks);
                // Filtering by strategy needs an instance, because Strategy is an instance
                // property.
                if (strategies != null && !strategies.Contains(validation.Strategy)) continue;
                // A strategy that lists steps is kept only when the current step is listed; for
                // example, a shipping-only check is dropped at the pick step.
                if (!validation.IsValidAllStep && !validation.ValidSteps.Contains(step)) continue;
                validation.SetRelatedData(relatedData);
                validations.Add(validation);
            }
            return validations;
        }
    }
}
