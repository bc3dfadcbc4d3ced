/*
 * Declares a two-step contract for producing ABC analysis detail rows: Init receives the request,
 * filter and rule, then BuildDetails returns them.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService.ABCAnalysisService
{
    /// <summary>
    /// ABC分析生成基础数据
    /// </summary>
    interface IABCAnalysisGeneralDetailService
    {
        void Init(ABCExecuteAnalysisEditDTO request, QueryModel filter, abc_rule rule);
        /// <summary>
        /// Takes no arguments, so the only inputs this contract gives it are those passed to Init.
        /// </summary>
        List<abc_analysis_detail> BuildDetails();
    }
}
