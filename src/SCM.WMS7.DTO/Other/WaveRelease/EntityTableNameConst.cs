/*
 * Table name constants; LOCATION's value equals its identifier.
 */
namespace SCM.WMS7.DTO.Other.WaveRelease
{
    public static class EntityTableNameConst
    {
        public const string LOCATION = "LOCATION";
    }
}
