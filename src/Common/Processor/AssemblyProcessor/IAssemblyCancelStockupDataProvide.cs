/*
 * Cancellation provider that receives stockup guids as a list of strings.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
	public interface IAssemblyCancelStockupDataProvide 
	{
		void SetProcessData(List<string> stockupGuids);
	}
}
