using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class OwnerTypeSettingEditDTO
    {
        public string GUID { get; set; }
        public string OWNER_ID { get; set; }
    }
}
