/*
 * Ties an owner id and a SKU id to ABC and ABC_VALUE strings in one row.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.Sony
{
    public class ImportSkuRuleABCDto
    {
        public string ABC { get; set; }
        public string ABC_VALUE { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
