/*
 * Evaluates string conditions: equality and inequality that treat null and empty as the same,
 * substring contains and not-contains, comma-list IN and NOTIN, and mcn, which is true when the
 * value contains any item of the list. All comparisons are case-sensitive and use no trimming.
 */
namespace SCM.WMS7.Service.Common.ConditionOperate
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// 字符串条件操作
    /// </summary>
    public class StringConditionOperateAbstract : ConditionOperateAbstract
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="operate">操作符</param>
        public StringConditionOperateAbstract(string operate) : base(operate)
        {
            // none
        }

        /// <summary>
        /// Gets 类型
        /// </summary>
        protected override Type Type
        {
            get { return typeof(string); }
        }

        /// <summary>
        /// 获取当前类型值
        /// </summary>
        /// <param name="val">当前值</param>
        /// <returns>转换后的当前类型值</returns>
        protected override object GetCurrentTypeValue(object val)
        {
            // A null value becomes an empty string, so the substring operators below never receive
            // null.
            return Convert.ToString(val);
        }

        /// <summary>
        /// 是否满足条件
        /// </summary>
        /// <param name="val">当前类型值</param>
        /// <param name="setting">设置当前类型值</param>
        /// <returns>是/否/空（没有重写）</returns>
        protected override bool? IsMatch(object val, object setting)
        {
            var cur = Convert.ToString(val);
            var currentVal = Convert.ToString(setting);

            switch (this.Operate)
            {
                case "==":
                    // Null and empty count as equal. For example, null against "" matches, but "a"
                    // against "A" does not.
                    return (string.IsNullOrEmpty(cur) && string.IsNullOrEmpty(currentVal)) || currentVal.Equals(cur);

                case "<>":
                    if (string.IsNullOrEmpty(cur) || string.IsNullOrEmpty(currentVal))
                    {
                        // When exactly one side is empty this is true; when both are empty it is
                        // false.
                        return !string.IsNullOrEmpty(cur) || !string.IsNullOrEmpty(currentVal);
                    }

                    return !currentVal.Equals(cur);

                case "⊂":
                    // An empty setting is contained in every value, so ⊂ is then always true and ⊄
                    // always false.
                    return cur.Contains(currentVal);

                case "⊄":
                    return !cur.Contains(currentVal);

                case "IN":
                    // Needs an exact list item: setting "A,B" matches "B", but "A, B" yields the
                    // item " B" and does not.
                    return this.GetMultiValues(currentVal).Contains(cur);
                
                case "NOTIN":
                    return !this.GetMultiValues(currentVal).Contains(cur);
                
                case "mcn":
                    // For example, the value "AB12" with setting "X,12" matches. An empty setting
                    // gives an empty list and so no match.
                    return this.GetMultiValues(currentVal).Any(n => cur.Contains(n));
            }

            return null;
        }

        /// <summary>
        /// 获取多值
        /// </summary>
        /// <param name="val">当前类型值</param>
        /// <returns>多值</returns>
        protected List<string> GetMultiValues(string val)
        {
            if (string.IsNullOrEmpty(val))
            {
                return new List<string>();
            }

            // Empty items such as those from ",," or a trailing comma are dropped.
            return val.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }
    }
}
