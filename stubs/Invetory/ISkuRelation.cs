// Stand-in for the outside library Invetory, which no registry serves: declared from its uses in src/
// (records that name a SKU; the files read these property names by reflection).
namespace Invetory
{
    public interface ISkuRelation
    {
        string OWNER_ID { get; set; }
        string SKU_ID { get; set; }
        string SKU_OWNER_ID { get; set; }
    }
}
