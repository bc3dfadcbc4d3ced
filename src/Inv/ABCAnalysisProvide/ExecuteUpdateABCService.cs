/*
 * Writes analysed ABC levels back to the SKU rules. The DTO overload maps the edit rows to
 * analysis detail views and passes them on. The view overload loads the sku_rule rows for the
 * lines' owners and SKUs, sets ABC on each match and registers it with the unit of work.
 */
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
			Execute(BuildAnalysisDetail(details));
		}
		private List<v_abc_analysis_detail> BuildAnalysisDetail(List<SkuPieceLocOptimizeAdjDetEditDTO> details)
		{
			return WmsAutoMapper.Mapper.Map<List<SkuPieceLocOptimizeAdjDetEditDTO>, List<v_abc_analysis_detail>>(details, new List<v_abc_analysis_detail>());
		}

		/// <summary>
		/// The analysed ABC level of each line becomes its SKU's ABC code (sku_rule.ABC, which the
		/// rotation analysis reads as ORIGINAL_SKU_ABC); saved by the caller's commit.
		/// </summary>
		public void Execute(List<v_abc_analysis_detail> vdetails)
		{
			var repo = unity.Resolve<CrudRepositoryBase>();
			var unitOfWorkWrap = unity.Resolve<SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<scmwmsContext>>();
			var ownerIds = vdetails.Select(n => n.SKU_OWNER_ID).Distinct().ToArray();
			var skuIds = vdetails.Select(n => n.SKU_ID).Distinct().ToArray();
			// Owners and SKUs are filtered separately here. The loop then keeps only a rule whose
			// owner and SKU both equal the line's.
			var skuRules = repo.GetByQuery<sku_rule>(n => ownerIds.Contains(n.OWNER_ID) && skuIds.Contains(n.SKU_ID));
			foreach (var detail in vdetails)
			{
				var skuRule = skuRules.FirstOrDefault(s => s.OWNER_ID == detail.SKU_OWNER_ID && s.SKU_ID == detail.SKU_ID);
				// A line whose SKU has no rule is skipped without error. A SKU that appears on
				// several lines ends with the level of the last one.
				if (skuRule != null)
				{
					skuRule.ABC = System.Convert.ToString(detail.ABC_ANALYSIS_LEVEL);
					unitOfWorkWrap.Update(skuRule);
				}
			}
		}
	}
}
