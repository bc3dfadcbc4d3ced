/*
 * Builds lot data for a list of AssemblyDetailList items used in assembly order generation.
 */
using System.Collections.Generic;
using SCM.WMS7.Service.Common.Processor.AssemblyProcessor;

namespace SCM.WMS7.Service.Common.Processor.GenerateAssemblyOrderProcessor
{
	/// <summary>
	/// 生产耗材明细数据批次生产处理器
	/// </summary>
	public interface IAssemblyDetailBuildLotProcess
	{
		void BuildLot(List<AssemblyDetailList> data);
	}
}
