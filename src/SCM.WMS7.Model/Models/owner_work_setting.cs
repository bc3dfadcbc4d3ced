/*
 * Maps owner_work_setting, one setting value per owner. The key is OWNER_ID and SETTING_ID
 * together, so setting S can hold a different VALUE for owners A and B but appears only once per
 * owner. Next to the value sit its default, descriptions, group, keywords, parameter type and role
 * authorisation columns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table owner_work_setting: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(OWNER_ID), nameof(SETTING_ID))]
    [Table("owner_work_setting")]
    public partial class owner_work_setting
    {
        public string AUTHORIZE_ROLE_IDS { get; set; }
        public string IS_AUTHORIZE_ROLE { get; set; }
        public string IS_MODIFIABLE { get; set; }
        public string IS_OWNER { get; set; }
        public string KEY_WORDS { get; set; }
        public string OWNER_ID { get; set; }
        public string PARAM_TYPE { get; set; }
        public string PROFESSION { get; set; }
        public string SETTING_DESCR_CH { get; set; }
        public string SETTING_DESCR_EN { get; set; }
        public string SETTING_ID { get; set; }
        public string SETTING_UDF_DESCR { get; set; }
        public string SYS_GROUP { get; set; }
        public string VALUE { get; set; }
        public string VALUE_DEFAULT { get; set; }
        /// <summary>
        /// WH_ID is not part of the key, so the same owner and setting cannot differ between
        /// warehouses.
        /// </summary>
        public string WH_ID { get; set; }
    }
}
