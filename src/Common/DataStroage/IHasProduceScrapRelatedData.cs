/*
 * Lets an implementer receive a ProduceScrapRelatedData instance through its setter.
 */
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.DataStroage
{
	public interface IHasProduceScrapRelatedData
	{
		void SetProduceScrapRelatedData(ProduceScrapRelatedData locData);
	}
}
