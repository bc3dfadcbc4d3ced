/*
 * Pairs one location string with the list of task data items grouped under it.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other.DeviceInteractiveTask
{
    public class PushDataGroupLoc
    {
        public List<global::SCM.WMS7.Model.TaskData.ITaskData> Data { get; set; }
        public string Loc { get; set; }
    }
}
