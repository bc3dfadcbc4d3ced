/*
 * Receives slotting adjustment detail rows as a list of data to process in SKU piece location
 * optimize adjustment.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj.SlottingSynRepository;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj.Provide
{
    public interface ISlottingDataProvide
    {
        void SetProcessData(List<slotting_adj_detail> data);
    }

}
