/*
 * Distribution during receiving for one receipt line, chosen by receipt id and line id or by the
 * receipt_detail, together with lot attributes. It confirms distribution details and exposes pick
 * details, a completion flag and a settable container id. It also offers a direct receive-only
 * path.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.DataStroage;

namespace SCM.WMS7.Service.Common.Processor.Distribute
{
	public interface IDistributeProcess : IHasSysSetting
	{
		void InitReceivingInfo(string receiptId, decimal lineId, LotAttributeInfo lotInfo);

		void InitReceivingInfo(receipt_detail detail, LotAttributeInfo lotInfo);

		string ShippingContainerId { get; set; }

		bool IsDistributeComplete { get; }

		List<shipping_pick_detail> PickDetails { get; }

		void Confirm(List<DistributeDetailQueryDTO> details);

		/// <summary>
		/// 仅收获（不处理批次属性的采集）
		/// 定制处理，
		/// </summary>
		bool ConfirmDirectOnly(List<DTO.Api.DistributeOnlyDetailDTO> receiveds, bool partReceived, DistributeReceivingOptions options, bool isAutoDistributeConfig, List<receipt_detail> details);
	}
}
