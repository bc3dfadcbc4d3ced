using SCM.WMS7.DTO.Enum.EarlyWarning;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.SaveResult
{
    /// <summary>
    /// 保存预警结果
    /// </summary>
    public interface ISaveResult
    {
        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="results">结果集</param>
        void Save(IList<IEarlyWarningResult> results);
    }
}
