using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class OwnerInvSettingEditDTO
    {
        public string INV_OPERATION_FLOW { get; set; }
        public string INV_PS_GUID { get; set; }
        public List<OwnerInvSettingFilterEditDTO> InvSettingFilter { get; set; }
        public List<OwnerInvSettingListEditDTO> InvSettingList { get; set; }
        public string OWNER_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
