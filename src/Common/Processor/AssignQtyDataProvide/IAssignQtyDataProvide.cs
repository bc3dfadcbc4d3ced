/*
 * Exposes an optional quantity through a HasQty flag and a GetQty accessor.
 */
namespace SCM.WMS7.Service.Common.Processor.AssignQtyDataProvide
{
	public interface IAssignQtyDataProvide 
	{
		bool HasQty { get; }

		decimal GetQty();
	}
}
