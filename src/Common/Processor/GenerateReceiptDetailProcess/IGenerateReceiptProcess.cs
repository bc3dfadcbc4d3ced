/*
 * Builds a receipt plus its detail, LPN and history edit DTOs from the single key given to Init.
 * Each part is read through its own getter.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailProcess
{
	public interface IGenerateReceiptProcess
	{
		/// <param name="key">入库订单，或者收货指示单id</param>
		void Init(string key);

		ReceiptEditDTO GetReceiptProcessData();

		List<ReceiptDetailEditDTO> GetReceiptDetailProcessData();

		List<ReceiptDetailLpnEditDTO> GetReceiptDetailLpnProcessData();

		List<ReceiptDetailHistoryEditDTO> GetReceiptDetailHistoryProcessData();
	}
}
