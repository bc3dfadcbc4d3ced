/*
 * Provider contract that receives the AssemblyDetailList items to process.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
	public interface IAssembleDataProvide 
	{
		void SetProcessData(List<AssemblyDetailList> data);
	}
}
