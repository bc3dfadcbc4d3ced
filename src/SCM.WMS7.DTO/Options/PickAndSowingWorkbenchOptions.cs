/*
 * Workbench options plus MaxProcessingOrderQty, which is 0 when unset.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Options
{
    public class PickAndSowingWorkbenchOptions : WorkbenchOptions
    {
        public int MaxProcessingOrderQty { get; set; }
    }
}
