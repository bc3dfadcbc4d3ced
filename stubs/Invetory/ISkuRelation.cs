// Stand-in for the outside library Invetory, which no registry serves: declared from its uses in src/.
namespace Invetory
{
    public static class ISkuRelation
    {
    }
}
