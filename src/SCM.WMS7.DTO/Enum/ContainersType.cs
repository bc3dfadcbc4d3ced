/*
 * Four container kinds; Box is 0, so default(ContainersType) is Box.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum ContainersType
    {
        Box,
        Carton,
        LPN_TYPE,
        GOOD_TYPE,
    }
}
