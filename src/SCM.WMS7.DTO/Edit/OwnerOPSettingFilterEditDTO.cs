using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class OwnerOPSettingFilterEditDTO
    {
        public string OOPS_GUID { get; set; }
    }
}
