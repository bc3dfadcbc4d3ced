/*
 * Extends SkuPickDTO with a list of sowing grid ports; Sowings is null until assigned.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Options
{
    public class OrderPickAndSowingGridPortDTO : global::SCM.WMS7.DTO.Workbench.SkuPickDTO
    {
        public List<global::SCM.WMS7.DTO.Workbench.OrderSowingGridPortDTO> Sowings { get; set; }
    }
}
