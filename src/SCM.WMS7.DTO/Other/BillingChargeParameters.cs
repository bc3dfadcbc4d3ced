using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Billing;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class BillingChargeParameters
    {
        public int CONTRACT_COUNT { get; set; }
        public string ContractId { get; set; }
        public string InReceivableId { get; set; }
        public bool IsAutoAuditCredence { get; set; }
        public bool IsBuildRate { get; set; }
        public bool IsCashChangeToWaitingPay { get; set; }
        public bool IsCreatedVoucher { get; set; }
        public bool IsSearchCheck { get; set; } = true;
        public bool IsShippingEquipmentFomatQty { get; set; }
        public bool IsTakeOne { get; set; }
        /// <summary>
        /// Whether a charge's voucher is saved to the database (default) or only handed back in ReceivableInfo /
        /// PayableInfo: the callers build their parameters with IsCreatedVoucher only and expect the bill saved, and
        /// turn this off where a bill must wait (InvOtransferService's cancel of an allocation).
        /// </summary>
        public bool IsVoucherPersistence { get; set; } = true;
        public string ObjectId { get; set; }
        public string OutReceivableId { get; set; }
        public PayableInfo PayableInfo { get; set; }
        public string PaymentMode { get; set; }
        public string RateId { get; set; }
        public ReceivableInfo ReceivableInfo { get; set; }
        public string ReceivableType { get; set; }
        public decimal? TOTAL_CONTRACT_CHARGE { get; set; }
        public string TableName { get; set; }
        public DateTime? TimePeriod { get; set; }
        public string TransactionIds { get; set; }
        public Dictionary<v_contract_rate_charge, UDFSettingDTO> Udfs { get; set; }
        public Dictionary<v_contract_rate_charge, string> attachSearch { get; set; } = new Dictionary<v_contract_rate_charge, string>();
        public BillingCharge bCharge { get; set; }
        public object objBillingEntityDB { get; set; }
    }
}
