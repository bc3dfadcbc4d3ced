/*
 * Declares an enum of N and Y, so N is zero and Y is one.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum TMSEnums
    {
        N,
        Y,
    }
}
