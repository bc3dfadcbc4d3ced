using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class TaskAssignStrategy
    {
        public static bool Balance { get; set; }
        public static bool TaskEvenly { get; set; }
    }
}
