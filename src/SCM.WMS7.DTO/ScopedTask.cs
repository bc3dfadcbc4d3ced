using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO
{
    public class ScopedTask
    {
        public string RunNew { get; set; }
    }
}
