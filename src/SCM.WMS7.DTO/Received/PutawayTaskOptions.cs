/*
 * Holds a single option, IsCreateDeviceTask, which is false unless it is set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Received
{
    public class PutawayTaskOptions
    {
        public bool IsCreateDeviceTask { get; set; }
    }
}
