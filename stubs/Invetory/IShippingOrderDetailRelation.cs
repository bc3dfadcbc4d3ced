// Stand-in for the outside library Invetory, which no registry serves: declared from its uses in src/
// (records that name a shipping order line; the files read this property name by reflection).
namespace Invetory
{
    public interface IShippingOrderDetailRelation
    {
        decimal? LINE_ID { get; set; }
    }
}
