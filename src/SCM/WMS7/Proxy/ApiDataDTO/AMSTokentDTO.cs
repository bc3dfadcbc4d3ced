/*
 * Data shapes exchanged with remote services: a login result with a token and user identity, dock
 * records, dock time-window details, and a contract application record. None of them holds logic;
 * a serializer fills them from remote replies, or callers set them before sending. The first three
 * classes keep every value as a string, including quantities, flags and dates, so the code that
 * reads them must do any parsing. The contract application record instead uses nullable int and
 * DateTime for its status, signature flag and audit dates, so a missing value there arrives as
 * null rather than as text.
 */
using System;
using System.Runtime.Serialization;

namespace SCM.WMS7.Proxy.ApiDataDTO
{
    /// <summary>
    /// Login reply made of three plain settable strings with no validation; the type carries no
    /// separate success flag, so callers learn the login outcome only by inspecting Token
    /// themselves.
    /// </summary>
    [Serializable]
    public class AMSTokentDTO
    {
        /// <summary>
        /// 登录成功，Token为新think token，登录失败返回null
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string Token { get; set; }
        /// <summary>
        /// UserId
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string UserId { get; set; }
        /// <summary>
        /// 登录用户的用户名
        /// 对应AD的 LoginName
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string LoginName { get; set; }
    }

    /// <summary>
    /// One dock record from a query; it shares the DockWindowId member with
    /// AMSDockWindowDetailQuertDTO, so the two types can be matched on that value.
    /// </summary>
    [Serializable]
    public class AMSDockQuertDTO
    {
        /// <summary>
        /// Identifier fields (DockId, LocationId, LocationGid, WhId) are unvalidated strings; an
        /// empty or null value passes through unchanged.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string DockId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string DockName { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string DockType { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string LocationId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string LocationGid { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string WhId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string WhName { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string DockWindowId { get; set; }
        /// <summary>
        /// Capacity is held as text rather than a number, so a value such as "120" must be parsed
        /// by whoever reads it, and a non-numeric value is only caught at that point.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string ProcessAbilityQty { get; set; }
        /// <summary>
        /// Flag kept as text; nothing in this type restricts it to a fixed set of values.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string IsActive { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string DomainName { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string AuthRoles { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string CreatedBy { get; set; }
        /// <summary>
        /// Audit dates are strings here, unlike ContractApplyDTO, which uses nullable DateTime, so
        /// this type enforces no date format.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string CreatedDate { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string UpdatedBy { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string UpdatedDate { get; set; }
    }


    /// <summary>
    /// Time-slot details of a dock window; StartTime, EndTime and the capacity fields are text, so
    /// any check such as whether a time falls inside the slot must parse them first, and an EndTime
    /// earlier than StartTime is not rejected here.
    /// </summary>
    [Serializable]
    public class AMSDockWindowDetailQuertDTO
    {
        /// <summary>
        /// DockWindowId
        /// 唯一标示
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string DockWindowId { get; set; }
        /// <summary>
        /// StartTime
        /// Hh:mm:ss日期
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string StartTime { get; set; }
        /// <summary>
        /// EndTime
        /// Hh:mm:ss日期
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string EndTime { get; set; }
        /// <summary>
        /// TimeFrame
        /// 上午下午
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string TimeFrame { get; set; }
        /// <summary>
        /// IsActive
        /// 1生效
        /// 2实效
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string IsActive { get; set; }
        /// <summary>
        /// ProcessAbilityQty
        /// 装卸货能力的数值
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string ProcessAbilityQty { get; set; }
        /// <summary>
        /// ProcessCondition
        /// 月,年
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string ProcessCondition { get; set; }
        /// <summary>
        /// ProcessUnit
        /// 件，箱，立方米
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string ProcessUnit { get; set; }
        /// <summary>
        /// CreatedBy
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string CreatedBy { get; set; }
        /// <summary>
        /// CreatedDate
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string CreatedDate { get; set; }
        /// <summary>
        /// UpdatedBy
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string UpdatedBy { get; set; }
        /// <summary>
        /// UpdatedDate
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string UpdatedDate { get; set; }
    }

    /// <summary>
    /// Marked [DataContract], so only members carrying [DataMember] take part in data-contract
    /// serialization; every property here has one, and a new property added without it would be
    /// left out of the payload.
    /// </summary>
    [DataContract]
    public class ContractApplyDTO
    {
        /// <summary>
        /// String identifier of the application; this type does not check it for presence or
        /// uniqueness.
        /// </summary>
        [DataMember]
        public string ApplyId { get; set; }

        /// <summary>
        /// 公司名称
        /// </summary>
        [DataMember]
        public string CompanyName { get; set; }

        /// <summary>
        /// 简称
        /// </summary>
        [DataMember]
        public string MnemonicCode { get; set; }

        /// <summary>
        /// 申请状态
        /// </summary>
        [DataMember]
        public Nullable<int> Status { get; set; }

        /// <summary>
        /// 社会信用代码
        /// </summary>
        [DataMember]
        public string TaxNo { get; set; }

        /// <summary>
        /// 法人姓名
        /// </summary>
        [DataMember]
        public string CorpName { get; set; }

        /// <summary>
        /// 法人身份证号
        /// </summary>
        [DataMember]
        public string CorpIdNo { get; set; }

        /// <summary>
        /// 对接人-1姓名
        /// </summary>
        [DataMember]
        public string ContactName1 { get; set; }

        /// <summary>
        /// 对接人-1电话
        /// </summary>
        [DataMember]
        public string ContactTel1 { get; set; }

        /// <summary>
        /// 对接人-1邮箱
        /// </summary>
        [DataMember]
        public string ContactEmail1 { get; set; }

        /// <summary>
        /// 对接人-2姓名
        /// </summary>
        [DataMember]
        public string ContactName2 { get; set; }

        /// <summary>
        /// 对接人-2电话
        /// </summary>
        [DataMember]
        public string ContactTel2 { get; set; }

        /// <summary>
        /// 银行卡号
        /// </summary>
        [DataMember]
        public string BankCardNo { get; set; }

        /// <summary>
        /// 开户银行
        /// </summary>
        [DataMember]
        public string BankName { get; set; }

        /// <summary>
        /// 开票地址
        /// </summary>
        [DataMember]
        public string TaxAddress { get; set; }

        /// <summary>
        /// 合同寄回地址
        /// </summary>
        [DataMember]
        public string ContractComebackAddress { get; set; }

        /// <summary>
        /// 公司电话
        /// </summary>
        [DataMember]
        public string CompanyPhone1 { get; set; }

        /// <summary>
        /// 电子Key-联系人
        /// </summary>
        [DataMember]
        public string CertUserName { get; set; }

        /// <summary>
        /// 电子Key-联系电话
        /// </summary>
        [DataMember]
        public string CertTel { get; set; }

        /// <summary>
        /// 首次签约
        /// </summary>
        [DataMember]
        public string IsFirstSignature { get; set; }

        /// <summary>
        /// 首次签约对应的合同号
        /// </summary>
        [DataMember]
        public string RebutDate { get; set; }

        /// <summary>
        /// 是否作废：x作废，0未作废
        /// </summary>
        [DataMember]
        public Nullable<int> IsSignature { get; set; }

        [DataMember]
        public string CreatedBy { get; set; }

        /// <summary>
        /// Nullable DateTime, so an absent creation date is carried as null rather than as an empty
        /// string as in the dock DTOs.
        /// </summary>
        [DataMember]
        public Nullable<System.DateTime> CreatedDate { get; set; }

        [DataMember]
        public string UpdatedBy { get; set; }

        [DataMember]
        public Nullable<System.DateTime> UpdatedDate { get; set; }
    }
}
