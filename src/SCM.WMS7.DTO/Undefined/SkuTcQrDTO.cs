using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Undefined
{
    /// <summary>A label given to LFService.LPScrapLabelInvMoveByExternalLotNew, which reads its ROLL and QR_NUMBER and builds sku_tc_qr rows by hand (mapped onto no entity).</summary>
    public class SkuTcQrDTO
    {
        public string ROLL { get; set; }
        public string QR_NUMBER { get; set; }
    }
}
