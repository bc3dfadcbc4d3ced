/*
 * Holds one user's settings for warehouse WH_GID: the IS_LISENCE flag, task gain sequence and load
 * modes, area ids, detail rules and area-zone-location data, with a nullable VERSION timestamp.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class WhUserLisence
    {
        public List<LisenceRuleData> DETAIL_RULES { get; set; }
        public string IS_LISENCE { get; set; }
        public string TASK_GAIN_SEQ_TYPE { get; set; }
        public string TASK_LOAD_MODE { get; set; }
        public List<string> UserAreaIds { get; set; }
        public string UserId { get; set; }
        public DateTime? VERSION { get; set; }
        public string WH_GID { get; set; }
        public List<LisenceAreaZoneLocData> areazonelocdatas { get; set; }
    }
}
