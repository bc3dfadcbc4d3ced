using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Options
{
    public class PickAndSowingWorkbenchOptions
    {
        public int MaxProcessingOrderQty { get; set; }
    }
}
