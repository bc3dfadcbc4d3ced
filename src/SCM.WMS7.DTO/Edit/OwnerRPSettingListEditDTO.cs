using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class OwnerRPSettingListEditDTO
    {
        public string GUID { get; set; }
        public string ORPS_GUID { get; set; }
    }
}
