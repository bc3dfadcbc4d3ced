/*
 * Compares a decimal value against one threshold, or against a minimum and maximum for a range,
 * using an operator set beforehand by Init. Until Init is called, the field holds the enum's
 * default value, and IsMatch uses that.
 */
namespace SCM.WMS7.Service.Common.CalculateOperator
{
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.DTO.Enum;
    using System;

    /// <summary>
    /// 运算符处理器
    /// </summary>
    public class CalculateOperatorProcessor : ICalculateOperatorProcessor
    {
        /// <summary>
        /// 匹配运算符
        /// </summary>
        private CalculationOperator calculationOperator;

        /// <summary>
        /// 初始化（使用匹配前）
        /// </summary>
        /// <param name="calculationOperator">运算符</param>
        public void Init(CalculationOperator calculationOperator)
        {
            // The operator stays in place for every later IsMatch call until Init is called again.
            this.calculationOperator = calculationOperator;
        }

        /// <summary>
        /// 值是否匹配
        /// </summary>
        /// <param name="val">值</param>
        /// <param name="compareVal">比较数量</param>
        /// <param name="compareMaxVal">比较数量最大值</param>
        /// <returns>值是否匹配</returns>
        public bool IsMatch(decimal val, decimal compareVal, decimal? compareMaxVal = null)
        {
            switch (this.calculationOperator)
            {
                // >
                case CalculationOperator.Greater:
                    return val > compareVal;

                // >=
                case CalculationOperator.GreaterOrEqual:
                    return val >= compareVal;

                // <
                case CalculationOperator.Less:
                    return val < compareVal;

                // <=
                case CalculationOperator.LessOrEqual:
                    return val <= compareVal;

                // >= && <=
                case CalculationOperator.Range:
                    // Both bounds are inclusive. If compareMaxVal is null, the lifted comparison
                    // val <= null is false, so the range never matches. For example, val 5 with
                    // bounds 1 and 10 gives true; with a null maximum it gives false.
                    return val >= compareVal && val <= compareMaxVal;
            }

            // Any other operator value yields false rather than an exception.
            return false;
        }
    }
}
