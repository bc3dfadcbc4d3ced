using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService.ABCAnalysisService;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv.ABCAnalysisProvide
{
	/// <summary>
	/// ABC分析只维护并更新SKU的ABCcode
	/// </summary>
	public partial class ExecuteUpdateABCService : IABCAnalysisExecuteService
	{
		IWmsWorkContext unity;
		public ExecuteUpdateABCService(IWmsWorkContext unity)
		{
			this.unity = unity;
		}

		public void Execute(List<SkuPieceLocOptimizeAdjDetEditDTO> details)
		{
			// Maps the edit DTOs to v_abc_analysis_detail and passes them to the Execute overload
			// that takes that list.
			Execute(BuildAnalysisDetail(details));
		}
		private List<v_abc_analysis_detail> BuildAnalysisDetail(List<SkuPieceLocOptimizeAdjDetEditDTO> details)
		{
			// Maps into a new empty list, so an empty input gives an empty list.
			return WmsAutoMapper.Mapper.Map<List<SkuPieceLocOptimizeAdjDetEditDTO>, List<v_abc_analysis_detail>>(details, new List<v_abc_analysis_detail>());
		}
	}
}
