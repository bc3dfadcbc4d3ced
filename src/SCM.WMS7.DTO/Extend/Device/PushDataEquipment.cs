/*
 * Pairs an equipment record with a PushDataGroupLoc, joining device data with its group location
 * data.
 */
using SCM.WMS7.DTO.Other.DeviceInteractiveTask;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Extend.Device
{
    public class PushDataEquipment
    {
        public PushDataGroupLoc DataGroupLoc { get; set; }
        public equipment_management Equipment { get; set; }
    }
}
