/*
 * Produces lpn rows as a list, taking no input at call time.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.Inv.GenerateData
{
	/// <summary>
	/// 库存生成处理接口
	/// </summary>
	public interface IGenerateLpnDataProcess
	{
		List<lpn> GetProcessData();
	}
}
