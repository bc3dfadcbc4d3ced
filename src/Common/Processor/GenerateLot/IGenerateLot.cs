/*
 * Builds a lot_attribute record; SetLotId supplies the lot id it uses.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.GenerateLot
{
	/// <summary>
	/// 生产Lot
	/// </summary>
	public interface IGenerateLot
	{
		void SetLotId(string lotId);

		lot_attribute Generate();
	}
}
