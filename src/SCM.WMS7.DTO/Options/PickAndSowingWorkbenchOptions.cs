using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Options
{
    public class PickAndSowingWorkbenchOptions
    {
        public decimal? MaxProcessingOrderQty { get; set; }
    }
}
