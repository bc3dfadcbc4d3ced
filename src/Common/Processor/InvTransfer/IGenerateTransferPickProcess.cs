/*
 * Produces inventory transfer pick details grouped under inv_transfer_detail keys, one list per
 * detail.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.InvTransfer
{
	/// <summary>
	/// 生产移位拣货数据处理接口
	/// </summary>
	public interface IGenerateTransferPickProcess
	{
		Dictionary<inv_transfer_detail, List<inv_transfer_pick_detail>> GetProcessData();
	}
}
