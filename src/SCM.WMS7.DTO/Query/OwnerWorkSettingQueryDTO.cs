using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class OwnerWorkSettingQueryDTO
    {
        public string OWNER_ID { get; set; }
        public string SETTING_ID { get; set; }
    }
}
