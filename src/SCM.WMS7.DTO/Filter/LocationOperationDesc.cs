/*
 * Holds the location update operation code as a string constant.
 */
namespace SCM.WMS7.DTO.Filter
{
    public class LocationOperationDesc
    {
        public const string LocationOperationUpdate = "LocationOperationUpdate";
    }
}
