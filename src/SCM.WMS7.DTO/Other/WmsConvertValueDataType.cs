/*
 * Single-member enum; SCM is 0 and the default.
 */
namespace SCM.WMS7.DTO.Other
{
    public enum WmsConvertValueDataType
    {
        SCM,
    }
}
