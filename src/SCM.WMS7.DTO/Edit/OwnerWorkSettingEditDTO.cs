using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class OwnerWorkSettingEditDTO
    {
        public string OWNER_ID { get; set; }
        public string SETTING_ID { get; set; }
    }
}
