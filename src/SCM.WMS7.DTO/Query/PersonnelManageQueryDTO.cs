/*
 * Query fields for personnel: the id, tallyman, position, work group and warehouse, plus flags for
 * binding, working and repeat dispatch.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class PersonnelManageQueryDTO
    {
        /// <summary>
        /// The flags are strings, not bools, so filters must compare their text, and an unset flag
        /// is null.
        /// </summary>
        public string IS_BINDING { get; set; }
        public string PERSONNEL_ID { get; set; }
        public string IS_ALLOW_REPEAT_DISPATCH { get; set; }
        public string IS_WORKING { get; set; }
        public string POSITION { get; set; }
        public string TALLYMAN { get; set; }
        public string WH_ID { get; set; }
        public string WORK_GROUP_ID { get; set; }
        public string WORK_GROUP_NAME { get; set; }
    }
}
