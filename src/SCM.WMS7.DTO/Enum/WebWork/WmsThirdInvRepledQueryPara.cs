/*
 * Carries owner, SKU, wave number and workbench filters for a replenished inventory query.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum.WebWork
{
    public class WmsThirdInvRepledQueryPara
    {
        public string OwnId { get; set; }
        public string SkuId { get; set; }
        public string WaveNbr { get; set; }
        public string WorkbenchNo { get; set; }
    }
}
