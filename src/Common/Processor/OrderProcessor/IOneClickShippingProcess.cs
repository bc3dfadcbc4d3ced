/*
 * One-click shipping, run by id through IProcessor. Init takes optional options, and pick data is
 * given either as DTOs or as a decimal-keyed map.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessor
{
	/// <summary>
	/// 出库头道工序一键出货处理流程
	/// </summary>
	public interface IOneClickShippingProcess : IProcessor
	{
		void Init(ShippingOrderOptions options = null);

		void SetProcessData(List<ShippingPickDetailQueryDTO> processData);

		void SetProcessData(Dictionary<decimal, decimal?> Data);
	}
}
