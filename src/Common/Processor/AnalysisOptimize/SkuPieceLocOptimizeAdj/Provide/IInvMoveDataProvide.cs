/*
 * Provider contract that receives the list of inventory move pick details to process.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj.Provide
{
	public interface IInvMoveDataProvide
	{
		void SetProcessData(List<inv_move_pick_detail> picks);
	}
}
