using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class SysCodeDetailQueryDTO
    {
        public decimal SEQ_NO { get; set; }
        public string SYS_CODE_DESCR_CH { get; set; }
        public string SYS_CODE_TYPE { get; set; }
    }
}
