using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class OwnerRPSettingEditDTO
    {
        public string ORPS_GUID { get; set; }
        public string OWNER_ID { get; set; }
        public List<OwnerRPSettingFilterEditDTO> RpSettingFilter { get; set; }
        public List<OwnerRPSettingListEditDTO> RpSettingList { get; set; }
        public string WH_ID { get; set; }
    }
}
