/*
 * Hook run on inventory transfer details with their pick details, grouped one list per detail.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.InvTransfer
{
	/// <summary>
	/// 确认之前处理诶口，用于追加
	/// </summary>
	public interface IConfirmPreProcess
	{
		void Exceute(Dictionary<inv_transfer_detail, List<inv_transfer_pick_detail>> processDatas);
	}
}
