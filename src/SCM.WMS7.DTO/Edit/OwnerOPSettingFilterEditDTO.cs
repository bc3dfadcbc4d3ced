using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class OwnerOPSettingFilterEditDTO
    {
        public bool OOPS_GUID { get; set; }
    }
}
