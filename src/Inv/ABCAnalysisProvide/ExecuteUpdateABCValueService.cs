using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService.ABCAnalysisService;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv.ABCAnalysisProvide
{
	/// <summary>
	/// ABC分析只维护并更新SKU的ABCcode
	/// </summary>
	public class ExecuteUpdateABCValueService : IABCAnalysisExecuteService
	{
		IWmsWorkContext unity;
		public ExecuteUpdateABCValueService(IWmsWorkContext unity)
		{
			this.unity = unity;
		}

		/// <summary>
		/// Does nothing, so the details passed in have no effect here.
		/// </summary>
		public void Execute(List<SkuPieceLocOptimizeAdjDetEditDTO> details)
		{
		}
	}
}
