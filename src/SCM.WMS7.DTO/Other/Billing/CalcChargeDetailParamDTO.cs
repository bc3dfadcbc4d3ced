/*
 * Inputs for computing one charge detail: the billing quantity, contract rate, price method, rate
 * levels, a business list and an isGetLow switch.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other.Billing
{
    public class CalcChargeDetailParamDTO
    {
        public decimal billingQty { get; set; }
        public List<string> busList { get; set; }
        public v_contract_rate_charge contractRate { get; set; }
        public bool isGetLow { get; set; }
        public billing_price_method priceMethodModel { get; set; }
        public List<billing_rate_detail> rateLevels { get; set; }
    }
}
