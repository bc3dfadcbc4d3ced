/*
 * Holds one owner inventory setting: operation flow, business and order type codes, source flags,
 * execution order and audit stamps, with filter and list children.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class OwnerInvSettingEditDTO
    {
        public string INV_OPERATION_FLOW { get; set; }
        public string INV_PS_GUID { get; set; }
        /// <summary>
        /// InvSettingFilter and InvSettingList are both null until assigned.
        /// </summary>
        public List<OwnerInvSettingFilterEditDTO> InvSettingFilter { get; set; }
        public List<OwnerInvSettingListEditDTO> InvSettingList { get; set; }
        public string OWNER_ID { get; set; }
        public string WH_ID { get; set; }
        public string BUSINESS_TYPE_SC { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        /// <summary>
        /// EXECUTE_SEQ_NO is nullable, so sorting settings by it with LINQ OrderBy puts the nulls
        /// first.
        /// </summary>
        public decimal? EXECUTE_SEQ_NO { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_EDI { get; set; }
        public string IS_IMPORT { get; set; }
        public string IS_MANUL { get; set; }
        public string IS_OMS { get; set; }
        public string IS_SO { get; set; }
        public string ORDER_TYPE_DESCR { get; set; }
        public string ORDER_TYPE_SC { get; set; }
    }
}
