/*
 * Maps rows of the user_operation_setting table to objects keyed by GUID alone, each pairing a
 * USER_ID with its PAGE_CONFIG text and an optional Type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table user_operation_setting: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("user_operation_setting")]
    public partial class user_operation_setting
    {
        public string GUID { get; set; }
        public string PAGE_CONFIG { get; set; }
        public string USER_ID { get; set; }
        /// <summary>
        /// Nullable enum from the DTO layer, so a row with no value loads as null instead of the
        /// enum's first member.
        /// </summary>
        public global::SCM.WMS7.DTO.Edit.UserOperationSettingType? Type { get; set; }
    }
}
