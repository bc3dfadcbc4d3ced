// Stand-in for the outside library Invetory, which no registry serves: declared from its uses in src/
// (records that name a shipping order; the files read this property name by reflection).
namespace Invetory
{
    public interface IShippingOrderRelation
    {
        string SHIPPING_ORDER_ID { get; set; }
    }
}
