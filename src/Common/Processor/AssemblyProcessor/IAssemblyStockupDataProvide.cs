/*
 * Assembly stockup takes the BOM details to process plus a helper bundle,
 * IAssemblyStockupDataProvides. The bundle answers the quantity and the inventory assignment for
 * each detail.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
	public interface IAssemblyStockupDataProvide 
	{
		void SetProvides(IAssemblyStockupDataProvides provides);

		void SetProcessData(List<assembly_bom_detail> bomDetails);
	}

	public interface IAssemblyStockupDataProvides
	{
		IAssemblyDetailAssignQtyDataProvide QtyDataProvide { get; }

		IAssemblyDetailAssignInvDataProvide InvDataProvide { get; }
	}
}
