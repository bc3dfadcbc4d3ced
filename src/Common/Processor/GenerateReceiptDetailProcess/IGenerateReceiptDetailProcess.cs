/*
 * Produces a list of receipt detail edit DTOs, taking no input at call time.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailProcess
{
	public interface IGenerateReceiptDetailProcess
	{
		List<ReceiptDetailEditDTO> GetProcessData();
	}
}
