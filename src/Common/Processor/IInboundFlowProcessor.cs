/*
 * Inbound flow step that takes receipt related data, owner data and a Step number.
 */
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.Processor
{
	public interface IInboundFlowProcessor : IFlowProcessor
	{
		void SetRelatedData(ReceiptRelatedData relatedData);
		void SetOwnerData(CacheOwnerInfo ownerData);
		int Step { get; }
	}
}
