/*
 * A2 is 0 and A1 is 1, the reverse of DoubleExtensionMode's numbering.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum DoubleExtensionLocRecor
    {
        A2,
        A1,
    }
}
