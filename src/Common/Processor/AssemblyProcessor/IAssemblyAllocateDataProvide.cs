/*
 * Provider contract that receives assembly allocation picks as ShippingPickDetailQueryDTO rows.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
	public interface IAssemblyAllocateDataProvide 
	{
		void SetProcessData(List<ShippingPickDetailQueryDTO> picks);
	}
}
