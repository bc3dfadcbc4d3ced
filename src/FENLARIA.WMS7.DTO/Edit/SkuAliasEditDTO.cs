/*
 * Carries the SKU_ID and OWNER_ID strings of a SKU alias edit; both are null until set.
 */
using FENLARIA.WMS7.DTO.Edit;
namespace SCM.WMS7.DTO.Edit
{
    public class SkuAliasEditDTO
    {
        public string SKU_ID { get; set; }
        public string OWNER_ID { get; set; }
    }
}
