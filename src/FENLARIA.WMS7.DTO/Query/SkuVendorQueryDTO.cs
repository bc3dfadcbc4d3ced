/*
 * Declares the class SkuVendorQueryDTO, which has no members, in the query namespace.
 */
using FENLARIA.WMS7.DTO.Query;
namespace SCM.WMS7.DTO.Query
{
    public class SkuVendorQueryDTO
    {
    }
}
