/*
 * Maps carrier rows through EF Core, keyed by CARRIER_ID. A row holds contact and address details,
 * user-defined fields, and settings for an external interface and for waybill numbers, such as
 * START_NO, END_NO and how and when waybills are generated. Every column is a string, including
 * the flags and the number range.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table carrier: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(CARRIER_ID))]
    [Table("carrier")]
    public partial class carrier
    {
        public string ADDRESS_BAR { get; set; }
        /// <summary>
        /// CARIER_ID is a separate column from the key CARRIER_ID, so setting it does not identify
        /// the row to EF Core.
        /// </summary>
        public string CARIER_ID { get; set; }
        public string CARRIER_ADDRESS { get; set; }
        public string CARRIER_CITY { get; set; }
        public string CARRIER_CODE { get; set; }
        public string CARRIER_CONTACT1 { get; set; }
        public string CARRIER_CONTACT2 { get; set; }
        public string CARRIER_COUNTRY { get; set; }
        public string CARRIER_COUNTY { get; set; }
        public string CARRIER_DESCRIPTION { get; set; }
        public string CARRIER_EMAIL1 { get; set; }
        public string CARRIER_EMAIL2 { get; set; }
        public string CARRIER_FAX1 { get; set; }
        public string CARRIER_FAX2 { get; set; }
        public string CARRIER_ID { get; set; }
        public string CARRIER_INTERFACE_ID { get; set; }
        public string CARRIER_NAME { get; set; }
        public string CARRIER_PHONE1 { get; set; }
        public string CARRIER_PHONE2 { get; set; }
        public string CARRIER_REMARK { get; set; }
        public string CARRIER_SHORT_NAME { get; set; }
        public string CARRIER_STATE { get; set; }
        public string CARRIER_STREET_NAME { get; set; }
        public string CARRIER_UDF1 { get; set; }
        public string CARRIER_UDF10 { get; set; }
        public string CARRIER_UDF2 { get; set; }
        public string CARRIER_UDF3 { get; set; }
        public string CARRIER_UDF4 { get; set; }
        public string CARRIER_UDF5 { get; set; }
        public string CARRIER_UDF6 { get; set; }
        public string CARRIER_UDF7 { get; set; }
        public string CARRIER_UDF8 { get; set; }
        public string CARRIER_UDF9 { get; set; }
        public string CARRIER_VAT { get; set; }
        public string CARRIER_ZIP { get; set; }
        public string DOMAIN_NAME { get; set; }
        /// <summary>
        /// START_NO and END_NO are strings, so using them as a number range needs parsing; in
        /// string order "10" sorts before "9".
        /// </summary>
        public string END_NO { get; set; }
        public string INTERFACE_SETTING { get; set; }
        public string INTERFACE_URL { get; set; }
        /// <summary>
        /// IS_ACTIVE and the other IS_ flags are text, so checks compare stored values, not
        /// booleans.
        /// </summary>
        public string IS_ACTIVE { get; set; }
        public string IS_CROSS_PLATFORM { get; set; }
        public string IS_ELECTRO_WAYBILL { get; set; }
        public string IS_GENERATE_ORDER { get; set; }
        public string START_NO { get; set; }
        public string WAYBILL_CALL_NAME { get; set; }
        public string WAYBILL_GENERATE_MODE { get; set; }
        public string WAYBILL_GENERATE_TIME { get; set; }
        /// <summary>
        /// WH_ID is an ordinary column and not part of the key, so one CARRIER_ID maps to a single
        /// row whatever its warehouse.
        /// </summary>
        public string WH_ID { get; set; }
    }
}
