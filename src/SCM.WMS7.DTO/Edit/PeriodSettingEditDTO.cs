using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class PeriodSettingEditDTO
    {
        public string EXEC_PERIOD { get; set; }
        public string EXEC_TIME { get; set; }
        public string PERIOD_SETTING_ID { get; set; }
    }
}
