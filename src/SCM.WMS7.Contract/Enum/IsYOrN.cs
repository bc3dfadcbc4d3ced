/*
 * Enum with one member, Y, whose underlying value is 0.
 */
namespace SCM.WMS7.Contract.Enum
{
    public enum IsYOrN
    {
        Y,
    }
}
