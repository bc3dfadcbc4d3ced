/*
 * N is 0 and Y is 1, so an unset value means N.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum IsYorNEnum
    {
        N,
        Y,
    }
}
