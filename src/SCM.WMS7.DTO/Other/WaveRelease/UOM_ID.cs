/*
 * String constants; EA's value equals its identifier.
 */
namespace SCM.WMS7.DTO.Other.WaveRelease
{
    public static class UOM_ID
    {
        public const string EA = "EA";
    }
}
