using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Options
{
    public class PickAndSowingWorkbenchOperationDesc
    {
        public static string PickAndSowingWorkbenchProcessing { get; set; }
    }
}
