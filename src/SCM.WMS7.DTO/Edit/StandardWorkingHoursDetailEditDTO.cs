/*
 * Holds one numbered line of working hours under a WSWH_ID, with an IS_ACTIVE flag.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class StandardWorkingHoursDetailEditDTO
    {
        public string GUID { get; set; }
        public decimal LINE_ID { get; set; }
        /// <summary>
        /// WORKING_HOURS is nullable, so a line can carry no hours, while LINE_ID reads 0 when
        /// unset.
        /// </summary>
        public decimal? WORKING_HOURS { get; set; }
        public string WSWH_ID { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
