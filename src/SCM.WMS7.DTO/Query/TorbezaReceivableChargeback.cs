/*
 * Pairs a billing business type name with an OMS_ORDER_ID string.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class TorbezaReceivableChargeback
    {
        public string BILLING_BUSINESS_TYPE_NAME { get; set; }
        public string OMS_ORDER_ID { get; set; }
    }
}
