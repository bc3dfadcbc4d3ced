/*
 * Bundles lists of personnel, platforms, work duties and work shifts for one warehouse id,
 * together with a flag and a message.
 */
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.DALVAVEX
{
    public class WorkDutyCompositeDto
    {
        /// <summary>
        /// Flag is bool?, so null, true and false are three distinct outcomes.
        /// </summary>
        public bool? Flag { get; set; }
        public string Message { get; set; }
        public List<PersonnelManageQueryDTO> PersonnelManageQueryDtoList { get; set; }
        public List<PlatformQueryDTO> PlatformQueryDtoList { get; set; }
        public string Whgid { get; set; }
        public List<WorkDutyQueryDto> WorkDutyQueryDtoList { get; set; }
        public List<WorkShiftQueryDTO> WorkShiftQueryDtoList { get; set; }
    }
}
