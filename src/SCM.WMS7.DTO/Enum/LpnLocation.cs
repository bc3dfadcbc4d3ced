/*
 * Five locations numbered 0 to 4; Pallet_original is 0 and the default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum LpnLocation
    {
        Pallet_original,
        入库库位,
        虚拟库位,
        Body,
        Head,
    }
}
