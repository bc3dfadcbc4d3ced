/*
 * Holds one system setting, with no logic. It carries its id, current and default values,
 * description strings, grouping, and authorization and modifiability flags.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SysSettingEditDTO
    {
        public string IS_OWNER { get; set; }
        public string SYS_SETTING_ID { get; set; }
        /// <summary>
        /// VALUE and VALUE_DEFAULT are both free strings, and PARAM_TYPE is not applied to either
        /// here, so no parsing or type check happens.
        /// </summary>
        public string VALUE { get; set; }
        /// <summary>
        /// AUTHORIZE_ROLE_IDS is a single string, so how several role ids are combined is up to the
        /// code that fills it. IS_AUTHORIZE_ROLE and IS_MODIFIABLE are not enforced here.
        /// </summary>
        public string AUTHORIZE_ROLE_IDS { get; set; }
        public string IS_AUTHORIZE_ROLE { get; set; }
        public string IS_MODIFIABLE { get; set; }
        public string KEY_WORDS { get; set; }
        public string PARAM_TYPE { get; set; }
        public string PROFESSION { get; set; }
        public string SYS_GROUP { get; set; }
        public string SYS_SETTING_DESCR_CH { get; set; }
        public string SYS_SETTING_DESCR_EN { get; set; }
        public string UDF_DESCR { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string VALUE_DEFAULT { get; set; }
    }
}
