/*
 * A rent billing setup as edited: charge object, contract type, billing method and time, currency,
 * tax, validity dates, begin period and status, with its detail lines and status rows.
 */
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class BillingRentEditDTO
    {
        public string BILLING_METHOD_SC { get; set; }
        public string BILLING_TIME_SC { get; set; }
        public string CHARGE_OBJECT_ID { get; set; }
        public string CHARGE_OBJECT_NAME { get; set; }
        public string CONTRACT_TYPE_SC { get; set; }
        public string CURRENCY_SC { get; set; }
        public DateTime? EFFECTIVE_DATE { get; set; }
        public DateTime? EXPIRATION_DATE { get; set; }
        public string IS_TAX_INCLUDED { get; set; }
        /// <summary>
        /// LAST_BILLING_DATE is a string, unlike the DateTime? validity dates, so any parsing falls
        /// to the reader.
        /// </summary>
        public string LAST_BILLING_DATE { get; set; }
        public string RECEIVABLE_TYPE_SC { get; set; }
        public int RENT_BEGIN_PERIOD { get; set; }
        public string RENT_ID { get; set; }
        public List<BillingRentDetailEditDTO> RentDetailList { get; set; }
        public decimal? STATUS { get; set; }
        public string TAX_CATEGORY { get; set; }
        public decimal? TAX_RATE { get; set; }
        public string WH_ID { get; set; }
        /// <summary>
        /// Holds persistence model objects directly rather than a DTO; like RentDetailList it is
        /// null unless set.
        /// </summary>
        public List<SCM.WMS7.Model.Models.billing_contract_status> RentSatusList { get; set; }
        public string DATA_SOURCE_SC { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
