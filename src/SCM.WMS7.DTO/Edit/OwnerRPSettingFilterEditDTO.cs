using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class OwnerRPSettingFilterEditDTO
    {
        public string ORPS_GUID { get; set; }
    }
}
