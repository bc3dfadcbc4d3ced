/*
 * Location usage codes as string constants, each value matching its name.
 */
namespace SCM.WMS7.DTO.Enum.WebWork
{
    public static class LocationUsage
    {
        public const string PackStation = "PackStation";
        public const string Station = "Station";
    }
}
