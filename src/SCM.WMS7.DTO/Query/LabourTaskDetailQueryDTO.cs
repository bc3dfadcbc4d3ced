/*
 * Carries a labour task's status, its start and end dates, and a duration split into int days,
 * hours, minutes and seconds. The four parts are plain settable values that are not computed from
 * the dates here.
 */
using System;
namespace SCM.WMS7.DTO.Query
{
    public class LabourTaskDetailQueryDTO
    {
        public DateTime? LABOUR_END_DATE { get; set; }
        public DateTime? LABOUR_START_DATE { get; set; }
        public string LABOUR_STATUS_SC { get; set; }
        public int TS_DAYS { get; set; }
        public int TS_HOURS { get; set; }
        public int TS_MINUTES { get; set; }
        public int TS_SECONDS { get; set; }
    }
}
