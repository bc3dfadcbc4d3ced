/*
 * A work group record with an id, a name and an active flag held as a string.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class WorkGroupEditDTO
    {
        public string IS_ACTIVE { get; set; }
        public string WORK_GROUP_ID { get; set; }
        public string WORK_GROUP_NAME { get; set; }
    }
}
