/*
 * Lists conversion value kinds; BoolType is the sole member and has value 0.
 */
namespace SCM.WMS7.DTO.Other
{
    public enum OtherConvertValueType
    {
        BoolType,
    }
}
