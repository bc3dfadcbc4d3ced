/*
 * SearchOrder is 0 and the default; Search is 1.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum SearchWaveOrderDataStep
    {
        SearchOrder,
        Search,
    }
}
