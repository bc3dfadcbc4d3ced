/*
 * Produces inventory transfer detail edit DTOs as a list, with no input at call time.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.Common.Processor.InvTransfer
{
	/// <summary>
	/// 生产移位单处理接口
	/// </summary>
	public interface IGenerateInvTransferDetailEditDTOProcess 
	{
		List<InvTransferDetailEditDTO> GetProcessData();
	}
}
