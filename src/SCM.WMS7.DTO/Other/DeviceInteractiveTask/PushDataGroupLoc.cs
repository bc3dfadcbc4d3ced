using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other.DeviceInteractiveTask
{
    public class PushDataGroupLoc
    {
        public List<string> Data { get; set; }
        public string Loc { get; set; }
    }
}
