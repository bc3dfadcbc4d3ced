/*
 * Produces inventory move pick details, each mapped to a decimal quantity.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.GenerateInvMovePickProcess
{
	public interface IGeneratePickProcess
	{
		Dictionary<inv_move_pick_detail, decimal> GetProcessData();
	}
}
