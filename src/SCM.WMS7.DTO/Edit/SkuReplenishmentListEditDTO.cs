using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SkuReplenishmentListEditDTO
    {
        public string SKU_NAME { get; set; }
    }
}
