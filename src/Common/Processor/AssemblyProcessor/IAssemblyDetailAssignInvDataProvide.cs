/*
 * Supplies an IAssignInv for each assembly_bom_detail, with a separate Validate call.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
	/// <summary>
	/// 流程处理
	/// </summary>
	public interface IAssemblyDetailAssignInvDataProvide
	{
		void Validate();

		IAssignInv GetAssignInv(assembly_bom_detail detail);
	}
}
