/*
 * Produces receipt serial detail edit DTOs. Separately, it turns receipt detail history rows into
 * SerialDetail records.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailProcess
{
	public interface IGenerateReceiptSerialDetailProcess
	{
		List<ReceiptSerialDetailEditDTO> GetProcessData();

		/// <summary>
		/// 根据收货历史生产序列号
		/// </summary>
		List<SerialDetail> GenerateSerialDetails(List<receipt_detail_history> rdhs);
	}
}
