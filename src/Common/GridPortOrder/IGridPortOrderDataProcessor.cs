/*
 * Completed and Closed each take one guId string and return nothing.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.GridPortOrder
{
	public interface IGridPortOrderDataProcessor
    {
        void Completed(string guId);

        void Closed(string guId);
    }
}
