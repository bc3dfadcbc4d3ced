/*
 * Turns an assembly_bom_detail plus candidate inventory into ShippingPickDetailQueryDTO pick rows.
 * Its three overloads differ in how inventory and quantities are supplied.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor.DataBuilder
{
	public interface IAssemblyAllocateDataBuilder
	{
		List<ShippingPickDetailQueryDTO> Builder(assembly_bom_detail detail, List<vinventory> invs, PackDetailKey pack = null);

		List<ShippingPickDetailQueryDTO> Builder(assembly_bom_detail detail, Dictionary<vinventory, decimal> invs, PackDetailKey pack = null, production_stockup_detail s = null);

		/// <summary>
		/// Here quantities are keyed by InvKey rather than by vinventory rows.
		/// </summary>
		List<ShippingPickDetailQueryDTO> Builder(assembly_bom_detail detail, Dictionary<InvKey, decimal> invKeys, PackDetailKey pack = null, production_stockup_detail s = null);

	}
}
