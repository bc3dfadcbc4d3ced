using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class OwnerOPSettingEditDTO
    {
        public string OOPS_GUID { get; set; }
        public string OWNER_ID { get; set; }
        public List<OwnerOPSettingFilterEditDTO> OpSettingFilter { get; set; }
        public List<OwnerOPSettingListEditDTO> OpSettingList { get; set; }
        public string WH_ID { get; set; }
    }
}
