using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class OwnerInvSettingFilterEditDTO
    {
        public string INV_PS_GUID { get; set; }
    }
}
