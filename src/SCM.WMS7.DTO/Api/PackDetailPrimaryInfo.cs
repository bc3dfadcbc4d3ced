/*
 * Pairs a PACK_ID with a UOM_ID as two text values.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class PackDetailPrimaryInfo
    {
        public string PACK_ID { get; set; }
        public string UOM_ID { get; set; }
    }
}
