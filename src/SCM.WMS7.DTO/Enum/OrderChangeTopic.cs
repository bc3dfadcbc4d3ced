using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum
{
    public class OrderChangeTopic
    {
        public static string ADD { get; set; }
        public static string AddNew { get; set; }
        public static string DeviceInteractive0 { get; set; }
        public static string Modified { get; set; }
        public static string OrderChangeHistory1 { get; set; }
        public static DateTime? UPDATE { get; set; }
    }
}
