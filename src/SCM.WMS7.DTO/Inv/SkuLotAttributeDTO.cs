/*
 * An empty class with no members, so instances carry no data.
 */
namespace SCM.WMS7.DTO.Inv
{
    public class SkuLotAttributeDTO
    {
    }
}
