/*
 * One saved setting for a user. CONFIG is an untyped object, PAGE_CONFIG is a string, and a null
 * Type means no setting kind was given.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class UserOperationSettingDTO
    {
        public object CONFIG { get; set; }
        public string PAGE_CONFIG { get; set; }
        public UserOperationSettingType? Type { get; set; }
        public string USER_ID { get; set; }
    }
}
