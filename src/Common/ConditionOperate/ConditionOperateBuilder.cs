/*
 * Chooses the condition implementation for a property type by testing string, decimal, integer and
 * DateTime in that order; the first test that passes wins. Any other type raises a
 * BusinessException naming the type.
 */
namespace SCM.WMS7.Service.Common.ConditionOperate
{
    using Quantum.FrameWorkCore;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.WebUI;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.Model.Models;
    using System;

    /// <summary>
    /// Only a static factory; the instance members of the returned objects hold the operator.
    /// </summary>
    public class ConditionOperateBuilder
    {
        /// <summary>
        /// 构建条件操作
        /// </summary>
        /// <param name="operate">操作符</param>
        /// <param name="propertyType">属性类型</param>
        /// <returns>条件操作实现</returns>
        public static IConditionOperate Create(string operate, Type propertyType)
        {
            // 字符串类型
            if (Utility.IsString(propertyType))
            {
                // Each call creates a new instance bound to the given operator.
                return new StringConditionOperateAbstract(operate);
            }

            // 小数类型
            if (Utility.IsDecimal(propertyType))
            {
                return new DecimalConditionOperateAbstract(operate);
            }

            // 整数类型
            if (Utility.IsInteger(propertyType))
            {
                return new IntegerConditionOperateAbstract(operate);
            }

            // 时间类型
            if (Utility.IsDateTime(propertyType))
            {
                return new DateTimeConditionOperateAbstract(operate);
            }

            // For example, a bool property reaches this line and fails.
            throw new BusinessException(string.Format(C.R("Common_ConditionOperateBuilder_000001"), propertyType.Name));
        }
    }
}
