/*
 * Compares decimal values with six operators: ==, <>, >, ≥, < and ≤. The base class does the
 * conversions, and any other operator string yields null.
 */
namespace SCM.WMS7.Service.Common.ConditionOperate
{
    using System;

    /// <summary>
    /// 小数条件操作
    /// </summary>
    public class DecimalConditionOperateAbstract : ConditionOperateAbstract
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="operate">操作符</param>
        public DecimalConditionOperateAbstract(string operate)
            : base(operate)
        {
            // none
        }

        /// <summary>
        /// Gets 类型
        /// </summary>
        protected override Type Type
        {
            get { return typeof(decimal); }
        }

        /// <summary>
        /// 获取当前类型值
        /// </summary>
        /// <param name="val">当前值</param>
        /// <returns>转换后的当前类型值</returns>
        protected override object GetCurrentTypeValue(object val)
        {
            // Both the value and the setting go through Convert.ToDecimal, which parses strings
            // using the current culture.
            return Convert.ToDecimal(val);
        }

        /// <summary>
        /// 是否满足条件
        /// </summary>
        /// <param name="val">当前类型值</param>
        /// <param name="setting">设置当前类型值</param>
        /// <returns>是/否/空（没有重写）</returns>
        protected override bool? IsMatch(object val, object setting)
        {
            // These unboxings succeed because the base class converted both arguments with
            // GetCurrentTypeValue before calling here.
            var curVal = (decimal)val;
            var settingVal = (decimal)setting;

            switch (this.Operate)
            {
                case "==":
                    return settingVal == curVal;

                case "<>":
                    return settingVal != curVal;

                case ">":
                    return curVal > settingVal;

                // The operator strings are the symbols ≥ and ≤, not the two-character forms >= and
                // <=.
                case "≥":
                    return curVal >= settingVal;

                case "<":
                    return curVal < settingVal;

                case "≤":
                    return curVal <= settingVal;
            }

            // Any other operator yields null, and the base class reports it.
            return null;
        }
    }
}
