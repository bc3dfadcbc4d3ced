/*
 * Normal is 0 and the default; Qc is 1.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum InboundToOuntBoundType
    {
        Normal,
        Qc,
    }
}
