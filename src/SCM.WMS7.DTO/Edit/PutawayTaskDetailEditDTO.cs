using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class PutawayTaskDetailEditDTO
    {
        public string GUID { get; set; }
    }
}
