using System.Collections.Generic;

namespace SCM.WMS7.DTO.Common
{
    /// <summary>The sorting data of a DanNiao waybill reply: chute codes and the site, area, carrier and city short codes.</summary>
    public class DanNiaoSortingDataResponseDTO
    {
        public List<DanNiaoRdcChuteCodeDTO> omsRdcChuteCodeDTOS { get; set; }
        public string siteAreaCode { get; set; }
        public string cpShortCode { get; set; }
        public string cityShortCode { get; set; }
        public string siteShortCode { get; set; }
    }
}
