/*
 * Decides whether one business record reaches a rule line's threshold. Init stores the line and
 * sets the operator processor from THRESHOLD_OPERATION. The compare value is read by reflection
 * from the property named in COMPARE_FIELD. The threshold is either the line's fixed begin and end
 * values or the value of the property named in THRESHOLD_FIELD. Both must parse as decimals before
 * the operator processor compares them.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.CalculateOperator;
using System.Reflection;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.Compare
{
    /// <summary>
    /// 比较数值处理器类，用来比较当前业务数据值和设置的预警值，判断是否满足预警条件
    /// </summary>
    public class CompareProcessor
    {
        private early_warning_rule_detail ruleDetail;
        /// <summary>
        /// Looked up once from the type of the first object passed in and reused afterwards; Init
        /// does not clear them, so one instance expects one record type.
        /// </summary>
        PropertyInfo compareProp;
        PropertyInfo thresholdProp;

        private ICalculateOperatorProcessor calcOperatorProcessor;

        public CompareProcessor(ICalculateOperatorProcessor calcOperatorProcessor)
        {
            this.calcOperatorProcessor = calcOperatorProcessor;
        }

        public void Init(early_warning_rule_detail ruleDetail)
        {
            this.ruleDetail = ruleDetail;
            calcOperatorProcessor.Init(ruleDetail.THRESHOLD_OPERATION.ToEnum<CalculationOperator>().Value);
        }

        /// <summary>
        /// 获取对比值
        /// </summary>
        /// <param name="sourceData"></param>
        /// <returns></returns>
        public string GetCompareVal(object sourceData)
        {
            if (sourceData == null)
            {
                return null;
            }
            compareProp ??= sourceData.GetType().GetProperty(this.ruleDetail.COMPARE_FIELD);
            var compareVal = compareProp.GetValue(sourceData);
            return compareVal?.ToString();
        }

        /// <summary>
        /// 获取阈值
        /// </summary>
        /// <param name="sourceData"></param>
        /// <returns></returns>
        public (string beginVal, string endVal) GetThresholdVal(object sourceData)
        {
            // A fixed begin value on the line takes precedence over THRESHOLD_FIELD, and the end
            // value is returned as set, possibly empty.
            if (!ruleDetail.THRESHOLD_BEGIN_VALUE.IsEmpty())
            {
                return (ruleDetail.THRESHOLD_BEGIN_VALUE, ruleDetail.THRESHOLD_END_VALUE);
            }
            if (sourceData == null)
            {
                return (null, null);
            }
            thresholdProp ??= sourceData.GetType().GetProperty(this.ruleDetail.THRESHOLD_FIELD);
            var thresholdVal = thresholdProp.GetValue(sourceData);
            // A threshold read from a field never has an end value.
            return (thresholdVal?.ToString(), null);
        }

        /// <summary>
        /// 判断当前预警业务数据是否满足预警规则条件
        /// </summary>
        /// <param name="compoareSourceData"></param>
        /// <param name="thresholdSourceData"></param>
        /// <returns></returns>
        public bool IsMatchBySouceData(object compoareSourceData, object thresholdSourceData)
        {
            var (beginVal, endVal) = GetThresholdVal(thresholdSourceData);
            return IsMatch(GetCompareVal(compoareSourceData), (beginVal, endVal));
        }

        /// <summary>
        /// 判断比较的值是否达到阈值
        /// </summary>
        /// <param name="compareVal"></param>
        /// <param name="thresholdVal"></param>
        /// <returns></returns>
        public bool IsMatch(string compareVal, (string beginVal, string endVal) thresholdVal)
        {
            // A value that is not a decimal never matches: compare "5" with begin "abc" gives
            // false without reaching the operator, while "5" against "10" passes 5, 10 and the end
            // converted by ToDecimalOrDefault.
            if (!compareVal.IsDecimal() || !thresholdVal.beginVal.IsDecimal())
            {
                return false;
            }
            return calcOperatorProcessor.IsMatch(compareVal.ToDecimal(), thresholdVal.beginVal.ToDecimal(), thresholdVal.endVal.ToDecimalOrDefault());
        }
    }
}
