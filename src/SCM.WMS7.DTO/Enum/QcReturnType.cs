/*
 * Three return types numbered 0 to 2; NonOKReturn is 0 and the default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum QcReturnType
    {
        NonOKReturn,
        OKReturn,
        ReturnAllAbnormal,
    }
}
