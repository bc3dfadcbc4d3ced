/*
 * Turns a settings object into the list of constraints to run. It reads every public property of
 * SuggectLocConstraintSetting, decides from each value whether that constraint is on, and creates
 * the constraint class from the property name. Decimal properties also pass their value to
 * quantity-based constraints. The list follows the order in which GetProperties returns the
 * properties.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.SuggestLoc.Constraint
{
    public class SuggectLocConstraintBuilder
    {
        public static List<SuggectLocConstraintBase> Builder(SuggectLocConstraintSetting constraintSetting, ILocInvVailditionProvide locInvVaildition, SuggestLocRequestDTO request)
        {
            var result = new List<SuggectLocConstraintBase>();
            // A null settings object gives an empty list, so the caller runs no constraints.
            if (constraintSetting != null)
            {
                // The properties are read from the declared settings type, so properties that
                // exist only on a subclass of the passed object are never read.
                var allConstraintPpts = typeof(SuggectLocConstraintSetting).GetProperties();
                foreach (var p in allConstraintPpts)
                {
                    Boolean hasConstraint = false;
                    Action<SuggectLocConstraintBase> head = null;
                    if (p.PropertyType.IsDecimal())
                    {
                        var constraintQty = p.GetValue(constraintSetting);
                        if (constraintQty != null)
                        {
                            // A decimal setting is on when its value is non-null and above zero.
                            // Example: a value of 3 turns the constraint on, and once the
                            // constraint is built, head passes 3 to SetConstraintQty. A value of 0
                            // or null leaves it off.
                            hasConstraint = Convert.ToDecimal(constraintQty) > 0;
                            head = c =>
                            {
                                if (c is SuggectLocQtyConstraintBase)
                                {
                                    ((SuggectLocQtyConstraintBase)c).SetConstraintQty(Convert.ToDecimal(constraintQty));
                                }
                            };
                        }
                    }
                    else
                    {
                        // Any other property is on only for the exact string "Y". A null value
                        // converts to an empty string and stays off.
                        hasConstraint = Convert.ToString(p.GetValue(constraintSetting)) == "Y";
                    }
                    if (hasConstraint)
                    {
                        // The class name is the property name with every "IS_" occurrence removed,
                        // passed through ToPascalCase with "_" as the separator. Example: a
                        // property IS_EMPTY_LOC becomes EMPTY_LOC before the conversion. The
                        // provider and the request are the constructor arguments, which matches
                        // the constructor that every constraint declares.
                        var constraint = CommonMethod.MakeInstance<SuggectLocConstraintBase>(p.Name.Replace("IS_", string.Empty).ToPascalCase("_"), "", "Constraint", new object[]
                            {
                                locInvVaildition,request
                            });
                        if (constraint == null)
                        {
                            // A setting that is switched on but has no matching class stops the
                            // whole build with a BusinessException instead of being skipped.
                            throw new BusinessException(string.Format(C.R("货位约束条件[{0}]未实现"), C.R(p.Name)));
                        }
                        if (head != null)
                        {
                            // This runs before the constraint is added, so a quantity constraint
                            // already has its limit when it enters the list.
                            head(constraint);
                        }
                        result.Add(constraint);
                    }
                }
            }
            return result;
        }
    }
}
