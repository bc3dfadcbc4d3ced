/*
 * Generates consumables history over untyped IList data, all under the setting and rule detail
 * given to SetRule. SearchDetails queries rows, ConstraintFilter narrows a list, and Generate
 * turns a list into consumables_history records.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Consumables.ConsumablesGenerate
{
    /// <summary>
    /// 生成
    /// </summary>
    public interface IConsumablesGenerate 
    {
        /// <summary>
        /// 设置规则
        /// </summary>
        /// <param name="ruleDetail"></param>
        void SetRule(consumables_match_rule_setting setting,consumables_match_rule_detail ruleDetail);
        System.Collections.IList SearchDetails(QueryModel search);
        System.Collections.IList ConstraintFilter(System.Collections.IList datas);
        List<consumables_history> Generate(System.Collections.IList datas);
    }
}
