/*
 * Pairs an equipment_management entity with the DeviceTaskRequest items grouped under it.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.DeviceTask
{
    public class TaskGroupEquiment
    {
        public equipment_management Equipment { get; set; }
        public List<DeviceTaskRequest> Tasks { get; set; }
    }
}
