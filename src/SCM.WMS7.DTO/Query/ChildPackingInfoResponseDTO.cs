/*
 * Carries one packed child container line: who created it and when, the SKU and unit, and a
 * PackCount that reads 0 rather than null when not set.
 */
using System;
namespace SCM.WMS7.DTO.Query
{
    public class ChildPackingInfoResponseDTO
    {
        public string ContainerId { get; set; }
        public decimal? ContainerWeight { get; set; }
        public string CreateBy { get; set; }
        public DateTime? CreateDate { get; set; }
        public decimal? LineId { get; set; }
        public string LocConverge { get; set; }
        public int PackCount { get; set; }
        public string PackingMaterials { get; set; }
        public decimal? ShippingLineId { get; set; }
        public string SkuId { get; set; }
        public string UomId { get; set; }
    }
}
