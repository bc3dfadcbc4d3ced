/*
 * Identifies a SKU property relation by GUID alone.
 */
namespace SCM.WMS7.DTO.Query
{
    public class SkuPropertyRelationQueryDTO
    {
        public string GUID { get; set; }
    }
}
