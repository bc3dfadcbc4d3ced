/*
 * Allocate is 0 and the default; Stockup is 1.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum DistributionMode
    {
        Allocate,
        Stockup,
    }
}
