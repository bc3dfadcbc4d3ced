/*
 * Outbound flow step that takes shipping order related data, owner data and a Step number.
 */
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.Processor
{
	public interface IOutboundFlowProcessor : IFlowProcessor
	{
		void SetRelatedData(ShippingOrderRelatedData relatedData);
		void SetOwnerData(CacheOwnerInfo ownerData);
		int Step { get; }
	}
}
