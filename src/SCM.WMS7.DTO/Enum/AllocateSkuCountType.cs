/*
 * LOC_TYPE is 0 and LOC_GROUP_TYPE is 1, so an unset field reads as LOC_TYPE.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum AllocateSkuCountType
    {
        LOC_TYPE,
        LOC_GROUP_TYPE,
    }
}
