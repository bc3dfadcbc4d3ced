/*
 * Produces receipt detail LPN edit DTOs as a list, with no input.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailLpnProcess
{
	public interface IGenerateReceiptDetailLpnProcess
	{
		List<ReceiptDetailLpnEditDTO> GetProcessData();
	}
}
