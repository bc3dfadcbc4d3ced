/*
 * Builds the list of location restrictions that are active for an allocation rule. It instantiates
 * one class per restriction enum value by reflection, gives it the rule, and keeps it only if its
 * switch is on.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.AllocateLocRestriction
{
    public static class AllocateLocRestrictionBuilder
    {
        public static List<AllocateLocRestrictionAbstrator> Builder(IWmsWorkContext unity,allocate_rule_detail rule)
        {
            var restriction = new List<AllocateLocRestrictionAbstrator>();
            // A null rule yields an empty list.
            if(rule != null)
            {
                foreach (SCM.WMS7.DTO.Enum.AllocateLocRestriction type in Enum.GetValues(typeof(SCM.WMS7.DTO.Enum.AllocateLocRestriction)))
                {
                    var typeName = type.ToString();
                    // Looks for a class named after the enum value plus "Restriction" in the
                    // abstract base's namespace. Enum values with no such type are skipped.
                    var instanceType = Type.GetType($"{typeof(AllocateLocRestrictionAbstrator).Namespace}.{typeName}Restriction");
                    if (instanceType != null)
                    {
                        // The class needs a public constructor taking the work context. SetRule
                        // must come before IsSwitchOn, because IsSwitchOn reads the rule.
                        var obj = (Activator.CreateInstance(instanceType, unity)) as AllocateLocRestrictionAbstrator;
                        obj.SetRule(rule);
                        if (obj.IsSwitchOn())
                        {
                            restriction.Add(obj);
                        }
                    }
                }
            }
            return restriction;
        }
    }
}
