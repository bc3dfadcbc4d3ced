/*
 * Nullable package quantity, weight and volume plus a product name for multi-package info.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class MultiPackageInfo
    {
        public decimal? multiPackageQty { get; set; }
        public decimal? weight { get; set; }
        public decimal? volume { get; set; }
        public string productName { get; set; }
    }
}
