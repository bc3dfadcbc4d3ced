using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService.ABCAnalysisService
{
    /// <summary>
    /// ABC分析
    /// </summary>
    interface IABCAnalysisAnalysisService
    {
        /// <summary>
        /// 分析
        /// </summary>
        void Analysis(List<abc_analysis_detail> details);

        /// <summary>
        /// 设置参数
        /// </summary>
        void SetParam(abc_analysis order, abc_rule rule, abc_rule_detail[] ruleDetails);
    }
}
