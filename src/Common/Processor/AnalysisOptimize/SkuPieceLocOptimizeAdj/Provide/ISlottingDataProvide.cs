/*
 * Provider contract that receives the slotting_adj_detail rows to be processed.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.AnalysisOptimize.SkuPieceLocOptimizeAdj.Provide
{
	public interface ISlottingDataProvide
	{
		void SetProcessData(List<slotting_adj_detail> data);
	}
}
