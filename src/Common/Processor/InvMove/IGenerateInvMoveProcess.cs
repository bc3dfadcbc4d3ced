/*
 * Produces inventory move detail edit DTOs as a list, with no input.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.Common.Processor.InvMove
{
	/// <summary>
	/// 生产移位单处理
	/// </summary>
	public interface IGenerateInvMoveProcess
	{
		List<InvMoveDetailEditDTO> GetProcessData();
	}
}
