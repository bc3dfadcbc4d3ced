using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class OwnerInvSettingListEditDTO
    {
        public string GUID { get; set; }
        public string INV_PS_GUID { get; set; }
    }
}
