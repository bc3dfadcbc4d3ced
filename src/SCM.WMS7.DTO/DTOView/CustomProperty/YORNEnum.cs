/*
 * Lists Y and N as the only enum members; by declaration order Y is 0 and N is 1.
 */
namespace SCM.WMS7.DTO.DTOView.CustomProperty
{
    public enum YORNEnum
    {
        Y,
        N,
    }
}
