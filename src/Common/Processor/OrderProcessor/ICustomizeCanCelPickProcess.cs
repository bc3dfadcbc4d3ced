/*
 * Customisation hook run on a list of shipping pick details when picks are cancelled.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessor
{
	/// <summary>
	/// 定制流程处理容器
	/// </summary>
	public interface ICustomizeCanCelPickProcess
	{
		void Execute(List<shipping_pick_detail> data);
	}
}
