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

		/// <summary>
		/// The analysed ABC level of each line becomes its SKU's ABC value (sku_rule.ABC_VALUE,
		/// which the price analysis reads as ORIGINAL_SKU_ABC); saved by the caller's commit.
		/// </summary>
		public void Execute(List<v_abc_analysis_detail> vdetails)
		{
			var repo = unity.Resolve<CrudRepositoryBase>();
			var unitOfWorkWrap = unity.Resolve<SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<scmwmsContext>>();
			var ownerIds = vdetails.Select(n => n.SKU_OWNER_ID).Distinct().ToArray();
			var skuIds = vdetails.Select(n => n.SKU_ID).Distinct().ToArray();
			var skuRules = repo.GetByQuery<sku_rule>(n => ownerIds.Contains(n.OWNER_ID) && skuIds.Contains(n.SKU_ID));
			foreach (var detail in vdetails)
			{
				var skuRule = skuRules.FirstOrDefault(s => s.OWNER_ID == detail.SKU_OWNER_ID && s.SKU_ID == detail.SKU_ID);
				if (skuRule != null)
				{
					skuRule.ABC_VALUE = System.Convert.ToString(detail.ABC_ANALYSIS_LEVEL);
					unitOfWorkWrap.Update(skuRule);
				}
			}
		}
	}
}
