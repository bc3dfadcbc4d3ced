using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class OwnerOPSettingListEditDTO
    {
        public string GUID { get; set; }
        public string OOPS_GUID { get; set; }
    }
}
