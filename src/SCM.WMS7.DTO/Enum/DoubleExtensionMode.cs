/*
 * A1 is 0 and A2 is 1; DoubleExtensionLocRecor numbers them the other way round.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum DoubleExtensionMode
    {
        A1,
        A2,
    }
}
