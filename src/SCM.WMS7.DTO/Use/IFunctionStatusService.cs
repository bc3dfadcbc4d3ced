/*
 * Declares GetLock, which takes an id string and an int wait value and returns an object.
 */
namespace SCM.WMS7.DTO.Use
{
    public interface IFunctionStatusService
    {
        object GetLock(string updateShippingOrderSatusids, int waitOut);
    }
}
