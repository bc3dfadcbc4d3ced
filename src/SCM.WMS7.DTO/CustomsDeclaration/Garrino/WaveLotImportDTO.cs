/*
 * Pairs a SEQ string with a WAYBILL_NO string; neither value is parsed here.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.Garrino
{
    public class WaveLotImportDTO
    {
        public string SEQ { get; set; }
        public string WAYBILL_NO { get; set; }
    }
}
