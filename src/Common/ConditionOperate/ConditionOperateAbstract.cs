/*
 * Base for typed condition checks. The public IsMatch handles nulls and converts both the current
 * value and the setting text to the subclass's Type. It then calls the protected IsMatch, which
 * returns null for an operator the subclass does not handle, and that null is turned into a
 * BusinessException. Subclasses supply Type, the value conversion and the comparison. Settings are
 * converted the same way as values unless GetSettingValue is overridden.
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
    /// 条件操作抽象基类
    /// </summary>
    public abstract class ConditionOperateAbstract : IConditionOperate
    {
        /// <summary>
        /// 操作符
        /// </summary>
        private string operate;

        /// <summary>
        /// Decides how nulls are treated in IsMatch and is named in error messages.
        /// </summary>
        protected abstract Type Type { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConditionOperateAbstract"/> class.
        /// </summary>
        /// <param name="operate">操作符</param>
        public ConditionOperateAbstract(string operate)
        {
            this.operate = operate;
        }

        /// <summary>
        /// Gets 操作符
        /// </summary>
        protected string Operate
        {
            get { return this.operate; }
        }
        
        /// <summary>
        /// 是否满足条件
        /// </summary>
        /// <param name="val">当前值</param>
        /// <param name="setting">设置值</param>
        /// <returns>是否</returns>
        public bool IsMatch(object val, string setting)
        {
            // When both sides are null, the result is true for every operator.
            if (val == null && setting == null)
            {
                return true;
            }

            // For non-string types, one null side means no match. For strings, nulls go on to
            // conversion.
            if (!Utility.IsString(this.Type) && (val == null || setting == null))
            {
                return false;
            }

            object curVal;
            object settingVal;

            try
            {
                curVal = this.GetCurrentTypeValue(val);
                settingVal = this.GetSettingValue(setting);
            }
            catch (Exception)
            {
                // Any conversion failure, whether a bad format, overflow or invalid cast, becomes
                // a BusinessException naming the setting and the type, and the original exception
                // is not attached.
                throw new BusinessException($"{setting}{C.R("Common_ConditionOperate_000001")}:{this.Type.Name}");
            }

            // Both arguments are typed object here, so this resolves to the protected abstract
            // overload rather than calling itself.
            bool? isMatch = this.IsMatch(curVal, settingVal);
            if (isMatch == null)
            {
                // A null result means the subclass has no case for this operator, which is
                // reported with the type and the operator.
                throw new BusinessException(string.Format(C.R("Common_ConditionOperate_000002"), this.Type.Name, this.operate));
            }

            return isMatch.Value;
        }

        /// <summary>
        /// 是否满足条件
        /// </summary>
        /// <param name="val">当前类型值</param>
        /// <param name="setting">设置当前类型值</param>
        /// <returns>是/否/空（没有重写）</returns>
        protected abstract bool? IsMatch(object val, object setting);
        
        /// <summary>
        /// 获取当前类型值
        /// </summary>
        /// <param name="val">当前值</param>
        /// <returns>转换后的当前类型值</returns>
        protected abstract object GetCurrentTypeValue(object val);

        /// <summary>
        /// 获取设置当前类型值
        /// </summary>
        /// <param name="setting">设置值</param>
        /// <returns>转换后的设置当前类型值</returns>
        protected virtual object GetSettingValue(string setting)
        {
            return this.GetCurrentTypeValue(setting);
        }
    }
}
