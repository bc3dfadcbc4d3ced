/*
 * Reads rows of the v_contract_rate_charge view as keyless, untracked objects. Each row joins a
 * contract, one of its rates and a charge with pricing, tax, currency, department, location,
 * transport and vehicle details. EF Core maps every property to the column of the same name, so
 * only the names and types declared here decide what a query can read. Properties whose value
 * types carry no question mark must never be NULL in the view.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_contract_rate_charge: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_contract_rate_charge")]
    public partial class v_contract_rate_charge
    {
        /// <summary>
        /// The twenty ATTRIBUTE_FIELD properties are in string sort order (1, 10–19, 2, 20, 3–9).
        /// Mapping goes by name, so reordering them changes nothing.
        /// </summary>
        public string ATTRIBUTE_FIELD1 { get; set; }
        public string ATTRIBUTE_FIELD10 { get; set; }
        public string ATTRIBUTE_FIELD11 { get; set; }
        public string ATTRIBUTE_FIELD12 { get; set; }
        public string ATTRIBUTE_FIELD13 { get; set; }
        public string ATTRIBUTE_FIELD14 { get; set; }
        public string ATTRIBUTE_FIELD15 { get; set; }
        public string ATTRIBUTE_FIELD16 { get; set; }
        public string ATTRIBUTE_FIELD17 { get; set; }
        public string ATTRIBUTE_FIELD18 { get; set; }
        public string ATTRIBUTE_FIELD19 { get; set; }
        public string ATTRIBUTE_FIELD2 { get; set; }
        public string ATTRIBUTE_FIELD20 { get; set; }
        public string ATTRIBUTE_FIELD3 { get; set; }
        public string ATTRIBUTE_FIELD4 { get; set; }
        public string ATTRIBUTE_FIELD5 { get; set; }
        public string ATTRIBUTE_FIELD6 { get; set; }
        public string ATTRIBUTE_FIELD7 { get; set; }
        public string ATTRIBUTE_FIELD8 { get; set; }
        public string ATTRIBUTE_FIELD9 { get; set; }
        public string BILLING_BUSINESS_TYPE_SC { get; set; }
        public string BILL_DATE_FIELD { get; set; }
        public string CALCULATE_TYPE { get; set; }
        public string CHARGE_ID { get; set; }
        public string CHARGE_NAME { get; set; }
        public string CHARGE_OBJECT_ID { get; set; }
        public string CHARGE_OBJECT_NAME { get; set; }
        public string CHARGE_TYPE_SC { get; set; }
        public string CONTRACT_ID { get; set; }
        public string CONTRACT_MATCHING_TIMING_SC { get; set; }
        public string CONTRACT_NAME { get; set; }
        public string CONTRACT_TYPE_SC { get; set; }
        public string CONTRAST_CHARGE_TYPE_SC { get; set; }
        public string CONTRAST_TYPE_SC { get; set; }
        public string COST_ID { get; set; }
        public string COST_NAME { get; set; }
        public string CURRENCY_ID { get; set; }
        public string CURRENCY_NAME { get; set; }
        public string CURRENCY_SC { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string DECIMAL_DISPOSE_SC { get; set; }
        public string DEPARTMENT { get; set; }
        public string DEPARTMENT_NAME { get; set; }
        public string DEPT_NAME { get; set; }
        /// <summary>
        /// Contract-level validity dates; RATE_EFFECTIVE_DATE and RATE_EXPIRATION_DATE below are
        /// separate columns, and the shown code does not relate the two pairs.
        /// </summary>
        public DateTime? EFFECTIVE_DATE { get; set; }
        public DateTime? EXPIRATION_DATE { get; set; }
        /// <summary>
        /// Nullable decimal, so fractional or missing day counts both load without error.
        /// </summary>
        public decimal? FREE_STORAGE_DAYS { get; set; }
        public string INV_LEVEL { get; set; }
        public string IS_CONTAIN_BREAK { get; set; }
        public string IS_COPY { get; set; }
        public string IS_TAX_INCLUDED { get; set; }
        public string LAST_UPDATED_BY { get; set; }
        /// <summary>
        /// A string, not a DateTime, so the value loads exactly as the view returns it with no date
        /// conversion, unlike UPDATED_DATE, which is DateTime?.
        /// </summary>
        public string LAST_UPDATED_DTTM { get; set; }
        public string LOCATION_ID { get; set; }
        public string LOCATION_NAME { get; set; }
        public string LOCATION_TYPE_ID { get; set; }
        public string LOCATION_TYPE_NAME { get; set; }
        /// <summary>
        /// Nullable, so a charge may have no minimum amount set.
        /// </summary>
        public decimal? LOW_CHARGE { get; set; }
        public string OWNER_ID { get; set; }
        /// <summary>
        /// Together with TAX_RATE, one of the only two non-nullable decimals here; a NULL in either
        /// column makes loading the row throw.
        /// </summary>
        public decimal PRICE { get; set; }
        public string PRICE_METHOD_ID { get; set; }
        public string RATE_APPLY_LEVEL { get; set; }
        public DateTime? RATE_EFFECTIVE_DATE { get; set; }
        public DateTime? RATE_EXPIRATION_DATE { get; set; }
        public string RATE_GROUP_FIELDS { get; set; }
        public string RATE_ID { get; set; }
        public string RATE_NAME { get; set; }
        public string RECEIVABLE_TYPE_SC { get; set; }
        public string REMARK { get; set; }
        public string SHIPMENT_TYPE { get; set; }
        /// <summary>
        /// A nullable decimal rather than a string or int, so filters compare it numerically and
        /// must allow for null.
        /// </summary>
        public decimal? STATUS { get; set; }
        public string TAX_CATEGORY { get; set; }
        /// <summary>
        /// Non-nullable, so every row must carry a tax rate even when IS_TAX_INCLUDED is set.
        /// </summary>
        public decimal TAX_RATE { get; set; }
        public string TIME_FRAME_ID { get; set; }
        public string TRAFFIC_MODE { get; set; }
        public string TRANSPORT_MODE { get; set; }
        public string TRANSPORT_MODE_NAME { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string VHC_TYPE_DESCRIPTION { get; set; }
        public string VHC_TYPE_ID { get; set; }
    }
}
