/*
 * Allocation data split, initialised with one shipping order detail.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.Outbound
{
	public interface IAllocateDataSplitProcess
	{
		void Init(shipping_order_detail detail);
	}
}
