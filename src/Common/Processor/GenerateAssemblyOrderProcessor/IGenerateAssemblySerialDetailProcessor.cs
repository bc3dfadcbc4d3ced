/*
 * Generates serial number edit DTOs grouped by assembly_pick_detail, either from a list of pick
 * details or from one AssemblyDetailList. Both overloads return the same dictionary shape.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.AssemblyProcessor;

namespace SCM.WMS7.Service.Common.Processor.GenerateAssemblyOrderProcessor
{
	/// <summary>
	/// 生成装配车间序列号处理器
	/// </summary>
	public interface IGenerateAssemblySerialDetailProcessor
	{
		Dictionary<assembly_pick_detail, List<AssemblySerialDetailEditDTO>> GenerateDatas(List<assembly_pick_detail> assemblyPickDetails);

		Dictionary<assembly_pick_detail, List<AssemblySerialDetailEditDTO>> GenerateDatas(AssemblyDetailList assemblyDetail);
	}
}
