/*
 * Turns a vas_order_detail plus candidate inventory into ShippingPickDetailQueryDTO pick rows. Its
 * three overloads differ in how inventory and quantities are supplied.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor.DataBuilder
{
	public interface IVasOrderAllocateDataBuilder
	{
		/// <summary>
		/// The list form carries no per-row quantity and no stockup detail.
		/// </summary>
		List<ShippingPickDetailQueryDTO> Builder(vas_order_detail detail, List<vinventory> invs, PackDetailKey pack = null);

		List<ShippingPickDetailQueryDTO> Builder(vas_order_detail detail, Dictionary<vinventory, decimal> invs, PackDetailKey pack = null, production_stockup_detail s = null);

		List<ShippingPickDetailQueryDTO> Builder(vas_order_detail detail, Dictionary<InvKey, decimal> invKeys, PackDetailKey pack = null, production_stockup_detail s = null);
	}
}
