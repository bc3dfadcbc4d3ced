/*
 * Carries a workbench pick message holding the model, the shipping order ids and whgid.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum.WorkBench
{
    public class WorkbenchPickMessageDTO
    {
        public string Model { get; set; }
        public List<string> ShippingOrderIds { get; set; }
        public string whgid { get; set; }
    }
}
