using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Infrastructure
{
    public class SkuQuery
    {
        public bool Barcode { get; set; }
        public string OwnerId { get; set; }
    }
}
