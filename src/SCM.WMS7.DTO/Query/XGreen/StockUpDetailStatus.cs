/*
 * Declares an enum with the single member 分配失败, whose underlying value is therefore 0, the default
 * of the type.
 */
namespace SCM.WMS7.DTO.Query.XGreen
{
    public enum StockUpDetailStatus
    {
        分配失败,
    }
}
