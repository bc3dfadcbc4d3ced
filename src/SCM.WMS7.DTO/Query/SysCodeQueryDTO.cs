using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class SysCodeQueryDTO
    {
        public string IS_NEW { get; set; }
        public string SYS_CODE_TYPE { get; set; }
    }
}
