/*
 * Describes a rate contract by business, charge and receive type, object, price method id and
 * TypeSC, all strings.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class RateContractType
    {
        public string BusinessType { get; set; }
        public string ChargeType { get; set; }
        public string ObjectId { get; set; }
        public string PriceMethodId { get; set; }
        public string ReceiveType { get; set; }
        public string TypeSC { get; set; }
    }
}
