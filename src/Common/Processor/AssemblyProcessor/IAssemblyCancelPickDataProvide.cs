/*
 * Provider contract for cancellation that receives assembly pick details, each paired with a
 * decimal quantity.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
	public interface IAssemblyCancelPickDataProvide 
	{
		void SetProcessData(Dictionary<assembly_pick_detail, decimal> processData);
	}
}
