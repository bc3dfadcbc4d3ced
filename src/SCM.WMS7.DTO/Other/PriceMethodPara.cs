/*
 * Bundles the inputs of a pricing method: amount quantity, a billing date as a string and the
 * field it is read from, free storage days, holiday type, time period and storage mode,
 * constraint, group, primary and line name/value pairs, the rate owner, table and field names, and
 * a flag with a target field for saving a key value.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class PriceMethodPara
    {
        /// <summary>
        /// AmountQty and FreeStorageDays are plain decimals, so an unset value reads 0 rather than
        /// null.
        /// </summary>
        public decimal AmountQty { get; set; }
        public string BILL_DATE { get; set; }
        public string BILL_DATE_FIELD { get; set; }
        public string ConstraintID { get; set; }
        public string ConstraintValue { get; set; }
        public decimal FreeStorageDays { get; set; }
        public string GroupID { get; set; }
        public string GroupValue { get; set; }
        public string HolidayType { get; set; }
        public string LineFieldName { get; set; }
        public string LineFieldValue { get; set; }
        public string ObjectId { get; set; }
        public string ObjectName { get; set; }
        public string PrimaryName { get; set; }
        public string PrimaryValue { get; set; }
        public string RateOwnerId { get; set; }
        public string RateOwnerName { get; set; }
        public string SpecField { get; set; }
        public string SpecFieldValue { get; set; }
        public string StorageMode { get; set; }
        public string TableField { get; set; }
        public string TableName { get; set; }
        public string TimePeriod { get; set; }
        public string TypeSC { get; set; }
        public bool isSaveKeyValue { get; set; }
        public string saveField { get; set; }
    }
}
