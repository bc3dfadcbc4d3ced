/*
 * Names the stockup operations Stockup, Allocate and Pick, numbered from zero in that order.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum StockupOperation
    {
        Stockup,
        Allocate,
        Pick,
    }
}
