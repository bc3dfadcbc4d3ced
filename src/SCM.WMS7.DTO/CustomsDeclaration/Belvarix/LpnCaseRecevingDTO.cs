/*
 * Carries LPN case receiving input: owner, SKU, an optional pack quantity, a lot template detail
 * and a list of lot attribute codes.
 */
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.Belvarix
{
    public class LpnCaseRecevingDTO
    {
        public List<LotAttributeCodeQueryDTO> LOT_ATTR_CODE_QUERY_DTO { get; set; }
        public LotTemplateDetailQueryDTO LOT_TEMPLATE_DETAIL { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string SKU_ID { get; set; }
    }
}
