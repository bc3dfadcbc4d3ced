/*
 * Provider contract that receives stockup guids for stockup confirmation.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
	public interface IAssemblyStockupConfirmDataProvide 
	{
		void SetProcessData(List<string> stockupGuids);
	}
}
