using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class UserPerformanceDataEditDTO
    {
        public string CREATE_MODE { get; set; }
        public string GUID { get; set; }
        public string USER_ID { get; set; }
    }
}
