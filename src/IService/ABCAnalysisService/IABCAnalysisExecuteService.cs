using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService.ABCAnalysisService.ExecuteService;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService.ABCAnalysisService
{
    /// <summary>
    /// ABC执行工作流
    /// </summary>
    interface IABCAnalysisExecuteService
    {
        /// <summary>
        /// 执行
        /// </summary>
        void Execute(List<SkuPieceLocOptimizeAdjDetEditDTO> details);

        /// <summary>
        /// 执行
        /// </summary>
        void Execute(List<v_abc_analysis_detail> vdetails);
    }
}
