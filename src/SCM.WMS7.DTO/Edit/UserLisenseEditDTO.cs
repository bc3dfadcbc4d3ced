/*
 * Per-user settings keyed by USER_ID: an active flag and two task modes, all held as strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class UserLisenseEditDTO
    {
        public string USER_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string TASK_GAIN_SEQ_TYPE { get; set; }
        public string TASK_LOAD_MODE { get; set; }
    }
}
