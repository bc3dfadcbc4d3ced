/*
 * Internal contract that turns an execute request, a query filter and an ABC rule into analysis
 * detail rows.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService.ABCAnalysisService
{
    internal interface IABCAnalysisGeneralDetailService
    {
        void Init(ABCExecuteAnalysisEditDTO request, QueryModel filter, abc_rule rule);

        /// <summary>
        /// Takes no arguments, so Init must run first to supply the request, filter and rule.
        /// </summary>
        List<abc_analysis_detail> BuildDetails();
    }
}
