/*
 * Builds the limit-quantity chain from a settings object. Every property of
 * SuggectLocLimitQtyConstraintSetting whose value reads Y becomes a constraint instance. The
 * instances are linked in the order reflection returns the properties, and the first one is
 * returned as the head. A null setting, or a setting with no Y property, gives null. A switched-on
 * property with no matching class throws a BusinessException that names it.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using System;
using System.Reflection;

namespace SCM.WMS7.Service.Common.SuggestLoc.LimitQtyConstraint
{
    public  class SuggectLocLimitQtyConstraintBuilder
    {
        public static SuggectLocLimitQtyConstraintBase Builder(SuggectLocLimitQtyConstraintSetting constraintSetting, ILocInvVailditionProvide locInvVaildition, SuggestLocRequestDTO request)
        {
            SuggectLocLimitQtyConstraintBase result = null;
            if (constraintSetting != null)
            {
                PropertyInfo[] properties = typeof(SuggectLocLimitQtyConstraintSetting).GetProperties();
                SuggectLocLimitQtyConstraintBase preConstraintItem = null;
                foreach (var item in properties)
                {
                    if(Convert.ToString(item.GetValue(constraintSetting)) =="Y")
                    {
                        // The class is found from the property name with IS_ removed and
                        // Pascal-cased on underscores, passed with LimitQtyConstraint to
                        // CommonMethod.MakeInstance.
                        var itemSuggectLoc = CommonMethod.MakeInstance<SuggectLocLimitQtyConstraintBase>(item.Name.Replace("IS_",string.Empty).ToPascalCase("_"), "", "LimitQtyConstraint", locInvVaildition, request);
                        if(itemSuggectLoc ==null)
                        {
                            throw new  BusinessException(string.Format(C.R("货位限制约束条件[{0}]未实现"),C.R(item.Name)));
                        }
                        if(result==null)
                        {
                            result = itemSuggectLoc;
                        }
                        if(preConstraintItem!=null)
                            preConstraintItem.SetNext(itemSuggectLoc);
                        preConstraintItem = itemSuggectLoc;
                    }
                }
            }
            return result;
        }
    }
}
