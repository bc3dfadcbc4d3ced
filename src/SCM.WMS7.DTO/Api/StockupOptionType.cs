/*
 * Declares an empty struct. When it is used through a nullable field, null marks the value as not
 * set.
 */
namespace SCM.WMS7.DTO.Api
{
    public struct StockupOptionType
    {
    }
}
