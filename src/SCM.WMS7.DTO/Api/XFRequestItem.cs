/*
 * An app ID and key with a nullable pack count and a weight; VWeight is a double, unlike the
 * decimal count.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class XFRequestItem
    {
        public string VAPPID { get; set; }
        public string VAPPKey { get; set; }
        public decimal? VPacknum { get; set; }
        public double VWeight { get; set; }
    }
}
