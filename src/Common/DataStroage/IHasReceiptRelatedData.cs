/*
 * Lets an implementer receive a ReceiptRelatedData instance through SetRelatedData.
 */
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.DataStroage
{
	public interface IHasReceiptRelatedData
	{
		void SetRelatedData(ReceiptRelatedData relatedData);
	}
}
