/*
 * One transfer line: a SKU, its lot attributes, a nullable transfer quantity and UDF settings for
 * the line.
 */
using SCM.WMS7.DTO.Api;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.RENLAVIA
{
    public class RENLAVIAInvTransferDetailDTO
    {
        public global::SCM.WMS7.DTO.Query.LotAttributeDTO LOT { get; set; }
        public string SKU_ID { get; set; }
        public decimal? TRANSFER_QTY { get; set; }
        public UDFSettingDTO UDF { get; set; }
    }
}
