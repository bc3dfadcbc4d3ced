/*
 * Receives inventory move pick details as the data to process, passed as a list.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj.Provide
{
    public interface IInvMoveDataProvide
    {
        void SetProcessData(List<inv_move_pick_detail> picks);
    }

}
