/*
 * Holds the single string constant WAVE, equal to its name.
 */
namespace SCM.WMS7.DTO.Common
{
    public static class RTBase
    {
        public const string WAVE = "WAVE";
    }
}
