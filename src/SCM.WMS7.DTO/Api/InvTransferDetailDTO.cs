using SCM.WMS7.DTO.Query;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    /// <summary>A transfer request line whose fields InvTransferProcessor.Init copies one by one onto InvTransferDetailEditDTO (mapped onto no entity, filled from no table).</summary>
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
