/*
 * Compares DateTime values with the six comparison operators. It also supports sdiff and ediff,
 * whose setting is a whole number of days and whose comparison is against today's date rather than
 * a fixed time.
 */
namespace SCM.WMS7.Service.Common.ConditionOperate
{
    using System;

    /// <summary>
    /// 时间条件操作
    /// </summary>
    public class DateTimeConditionOperateAbstract : ConditionOperateAbstract
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="operate">操作符</param>
        public DateTimeConditionOperateAbstract(string operate)
            : base(operate)
        {
            // none
        }

        /// <summary>
        /// Gets 类型
        /// </summary>
        protected override Type Type
        {
            get { return typeof(DateTime); }
        }

        /// <summary>
        /// 获取当前类型值
        /// </summary>
        /// <param name="val">当前值</param>
        /// <returns>转换后的当前类型值</returns>
        protected override object GetCurrentTypeValue(object val)
        {
            // Values and ordinary settings are converted with Convert.ToDateTime, which parses
            // strings using the current culture.
            return Convert.ToDateTime(val);
        }

        /// <summary>
        /// 获取设置当前类型值
        /// </summary>
        /// <param name="setting">设置值</param>
        /// <returns>转换后的设置当前类型值</returns>
        protected override object GetSettingValue(string setting)
        {
            if (this.Operate == "sdiff" || this.Operate == "ediff")
            {
                // For sdiff and ediff the setting is a day count, so non-numeric text fails here
                // and the base class reports it.
                return Convert.ToInt32(setting);
            }

            return base.GetSettingValue(setting);
        }

        /// <summary>
        /// 是否满足条件
        /// </summary>
        /// <param name="val">当前类型值</param>
        /// <param name="setting">设置当前类型值</param>
        /// <returns>是/否/空（没有重写）</returns>
        protected override bool? IsMatch(object val, object setting)
        {
            var curVal = (DateTime)val;

            var operate = this.Operate;
            if (this.Operate == "sdiff" || this.Operate == "ediff")
            {
                var settingVal = (int)setting;
                // The reference point is midnight of today's local date.
                setting = DateTime.Now.Date;

                if (this.Operate == "sdiff")
                {
                    // sdiff matches when the value minus N days falls on or before today. With N =
                    // 3 and today the 10th, a value on the 12th at 08:00 becomes the 9th at 08:00
                    // and matches, while the 14th does not.
                    curVal = curVal.AddDays(-settingVal);
                    operate = "≤";
                }

                if (this.Operate == "ediff")
                {
                    // ediff matches when the value plus N days falls on or after today. With N = 2
                    // and today the 10th, the 8th at 00:00 becomes the 10th at 00:00 and matches,
                    // while the 7th does not.
                    curVal = curVal.AddDays(settingVal);
                    operate = "≥";
                }
            }

            var settingTime = (DateTime)setting;
            switch (operate)
            {
                case "==":
                    // Equality includes the time of day, so the same date at different times does
                    // not match.
                    return settingTime == curVal;

                case "<>":
                    return settingTime != curVal;

                case ">":
                    return curVal > settingTime;

                case "≥":
                    return curVal >= settingTime;

                case "<":
                    return curVal < settingTime;

                case "≤":
                    return curVal <= settingTime;
            }

            // Unhandled operators return null, which the base class turns into an exception.
            return null;
        }
    }
}
