/*
 * Carries only a VAS_ORDER_ID string, which stays null until set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other.WorkBench.QueryDTO
{
    public class VasPickWorkDTO
    {
        public string VAS_ORDER_ID { get; set; }
    }
}
