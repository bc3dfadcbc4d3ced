/*
 * Lets a processor be handed a LotAttributeInfo through one setter.
 */
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.Processor
{
	public interface IHasLotAttributeInfo
	{
		void SetLotAttributeInfo(LotAttributeInfo lotInfo);
	}
}
