/*
 * Factory for customer-specific inbound and outbound flow processors, selected by id rather than
 * by step number.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.Processor.CustomizedProcessor
{
	/// <summary>
	/// 定制需要的流程工厂接口
	/// </summary>
	public interface ICustomizedProcessorFactory
	{
		IInboundFlowProcessor CreateInboundFlow(string id);
		IOutboundFlowProcessor CreateOutboundFlow(string id);
		/// <summary>
		/// This overload also takes a QueryModel setting.
		/// </summary>
		IOutboundFlowProcessor CreateOutboundFlow(string orderId, QueryModel setting);
	}
}
