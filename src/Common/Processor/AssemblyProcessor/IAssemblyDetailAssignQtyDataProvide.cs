/*
 * Answers, for each assembly_bom_detail, whether an assigned quantity exists and what it is.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
	public interface IAssemblyDetailAssignQtyDataProvide
	{
		bool HasQty(assembly_bom_detail detail);

		decimal GetQty(assembly_bom_detail detail);
	}
}
