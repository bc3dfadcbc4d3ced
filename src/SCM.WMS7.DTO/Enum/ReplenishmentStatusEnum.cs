/*
 * 下架数据已删除 is 0 and 未下架 is 1, so the former is the default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum ReplenishmentStatusEnum
    {
        下架数据已删除,
        未下架,
    }
}
