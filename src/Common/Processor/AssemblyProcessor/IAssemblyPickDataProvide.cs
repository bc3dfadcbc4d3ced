/*
 * Provider contract that receives the assembly_pick_detail rows to process.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
	public interface IAssemblyPickDataProvide 
	{
		void SetProcessData(List<assembly_pick_detail> picks);
	}
}
