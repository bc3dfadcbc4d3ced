/*
 * Holds one string constant, LocationConvergeOccupy, whose value equals its name.
 */
namespace SCM.WMS7.DTO.Api
{
    public class LocationConvergeOperationDesc
    {
        public const string LocationConvergeOccupy = "LocationConvergeOccupy";
    }
}
