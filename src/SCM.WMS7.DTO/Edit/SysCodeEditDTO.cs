using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SysCodeEditDTO
    {
        public string SYS_CODE_TYPE { get; set; }
    }
}
