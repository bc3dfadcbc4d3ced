/*
 * Internal contract with two Execute overloads; callers pick one by passing either edit DTO rows
 * or view detail rows.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService.ABCAnalysisService
{
    internal interface IABCAnalysisExecuteService
    {
        void Execute(List<SkuPieceLocOptimizeAdjDetEditDTO> details);

        void Execute(List<v_abc_analysis_detail> vdetails);
    }
}
