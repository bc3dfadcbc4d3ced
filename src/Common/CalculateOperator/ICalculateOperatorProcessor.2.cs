/*
 * Init sets a CalculationOperator, and IsMatch then compares a value with compareVal, and with
 * compareMaxVal when one is given, under that operator.
 */
using SCM.Common.Attributes;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.CalculateOperator
{
    public interface ICalculateOperatorProcessor
    {
        /// <summary>
        /// 初始化
        /// </summary>
        void Init(CalculationOperator calculationOperator);

        /// <summary>
        /// 判断数据是否匹配
        /// </summary>
        bool IsMatch(decimal val, decimal compareVal, decimal? compareMaxVal = null);
    }
}
