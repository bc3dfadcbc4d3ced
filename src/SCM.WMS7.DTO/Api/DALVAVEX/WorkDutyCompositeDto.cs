using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.DALVAVEX
{
    public class WorkDutyCompositeDto
    {
        public bool? Flag { get; set; }
        public string Message { get; set; }
        public List<object> PersonnelManageQueryDtoList { get; set; }
        public List<object> PlatformQueryDtoList { get; set; }
        public string Whgid { get; set; }
        public List<object> WorkDutyQueryDtoList { get; set; }
        public List<object> WorkShiftQueryDtoList { get; set; }
    }
}
