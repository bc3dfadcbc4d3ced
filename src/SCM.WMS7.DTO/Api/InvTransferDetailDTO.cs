using SCM.WMS7.DTO.Query;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class InvTransferDetailDTO
    {
        public UDFSettingDTO UDF { get; set; }
        public List<InvQueryDTO> invList { get; set; }
        public string ownerId { get; set; }
        public decimal? packQty { get; set; }
        public decimal? qty { get; set; }
        public string skuId { get; set; }
        public string toCaseId { get; set; }
        public string toLoc { get; set; }
        public string toLpnId { get; set; }
        public LotAttributeDTO toSkuLot { get; set; }
    }
}
