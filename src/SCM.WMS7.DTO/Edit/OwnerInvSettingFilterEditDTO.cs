/*
 * Carries one filter row tied to an inventory setting by INV_PS_GUID, with its creator and a
 * nullable creation date.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class OwnerInvSettingFilterEditDTO
    {
        public string INV_PS_GUID { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
    }
}
