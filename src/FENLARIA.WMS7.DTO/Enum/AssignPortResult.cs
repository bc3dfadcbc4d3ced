/*
 * Two port assignment results: INSUFFICIENT has ordinal zero and WAYBILL_ONLY has ordinal one.
 */
namespace FENLARIA.WMS7.DTO.Enum
{
    public enum AssignPortResult
    {
        INSUFFICIENT,
        WAYBILL_ONLY,
    }
}
