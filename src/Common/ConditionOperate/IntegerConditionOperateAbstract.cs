/*
 * Compares integer values with the same six operators as the decimal version. Both sides are
 * converted to int and then widened to decimal before comparing.
 */
namespace SCM.WMS7.Service.Common.ConditionOperate
{
    using System;

    /// <summary>
    /// 整数条件操作
    /// </summary>
    public class IntegerConditionOperateAbstract : ConditionOperateAbstract
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="operate">操作符</param>
        public IntegerConditionOperateAbstract(string operate) : base(operate)
        {
            // none
        }

        /// <summary>
        /// Gets 类型
        /// </summary>
        protected override Type Type
        {
            get { return typeof(int); }
        }

        /// <summary>
        /// 获取当前类型值
        /// </summary>
        /// <param name="val">当前值</param>
        /// <returns>转换后的当前类型值</returns>
        protected override object GetCurrentTypeValue(object val)
        {
            // Text with a decimal point fails to parse. A decimal input such as 2.5 is rounded to
            // the nearest even number, giving 2. Values outside the int range overflow, and the
            // base class turns that into a BusinessException.
            return Convert.ToInt32(val);
        }

        /// <summary>
        /// 是否满足条件
        /// </summary>
        /// <param name="val">当前类型值</param>
        /// <param name="setting">设置当前类型值</param>
        /// <returns>是/否/空（没有重写）</returns>
        protected override bool? IsMatch(object val, object setting)
        {
            // Widening int to decimal never loses a value, so the results match a plain int
            // comparison.
            decimal curVal = (int)val;
            decimal settingVal = (int)setting;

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
