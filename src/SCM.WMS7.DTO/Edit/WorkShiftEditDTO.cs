/*
 * A work shift record whose start and end times are strings, so this class does not fix their
 * format.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class WorkShiftEditDTO
    {
        public string IS_ACTIVE { get; set; }
        public string WORK_SHIFT_END_TIME { get; set; }
        public string WORK_SHIFT_ID { get; set; }
        public string WORK_SHIFT_NAME { get; set; }
        public string WORK_SHIFT_START_TIME { get; set; }
    }
}
