/*
 * A single switch, TriggerUDFFlow, which is false unless set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class WaveOptions
    {
        public bool TriggerUDFFlow { get; set; }
    }
}
