using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum
{
    public class ReplenishmentWorkbenchOperationDesc
    {
        public static string PutawayWorkbenchProcessing { get; set; }
    }
}
