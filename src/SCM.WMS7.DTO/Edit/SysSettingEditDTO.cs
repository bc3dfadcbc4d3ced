using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SysSettingEditDTO
    {
        public string IS_OWNER { get; set; }
        public string SYS_SETTING_ID { get; set; }
        public string VALUE { get; set; }
    }
}
