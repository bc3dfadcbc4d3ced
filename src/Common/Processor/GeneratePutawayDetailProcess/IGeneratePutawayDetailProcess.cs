/*
 * Putaway detail generators. The base form returns plain rows, and the Extra form pairs each row
 * with a decimal.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.GeneratePutawayDetailProcess
{
	public interface IGeneratePutawayDetailProcess 
	{
		List<putaway_detail> GetProcessData();
	}

	public interface IGeneratePutawayDetailProcessExtra
	{
		Dictionary<putaway_detail, decimal> GetProcessData();
	}
}
