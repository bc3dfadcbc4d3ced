/*
 * Lets an implementer receive a LocationRelatedData instance through SetLocData.
 */
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.DataStroage
{
	public interface IHasLocRelatedData
	{
		void SetLocData(LocationRelatedData locData);
	}
}
