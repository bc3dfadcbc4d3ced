/*
 * Groups the business type, contract id, contract type and object id passed as payment mode
 * parameters.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class PaymentModeParameters
    {
        public string BusinessType { get; set; }
        public string ContractId { get; set; }
        public string ContractType { get; set; }
        public string ObjectId { get; set; }
    }
}
