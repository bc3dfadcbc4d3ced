/*
 * Y is 0 and N is 1, the reverse of IsYorNEnum.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum ResultMessage
    {
        Y,
        N,
    }
}
