/*
 * Produces AssemblyDetailList items, either a single one with no input or a list derived from
 * assembly_pick_detail rows.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.AssemblyProcessor;

namespace SCM.WMS7.Service.Common.Processor.GenerateAssemblyOrderProcessor
{
	/// <summary>
	/// 生产耗材明细数据处理器
	/// </summary>
	public interface IGenerateAssemblyDetailListProcessor 
	{
		List<AssemblyDetailList> GenerateDatas(List<assembly_pick_detail> assemblyPickDetails);

		AssemblyDetailList GenerateData();
	}
}
