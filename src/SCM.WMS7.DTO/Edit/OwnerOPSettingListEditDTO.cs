using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class OwnerOPSettingListEditDTO
    {
        public string GUID { get; set; }
        public bool OOPS_GUID { get; set; }
    }
}
