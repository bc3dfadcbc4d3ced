/*
 * Bundles a rate contract type with price method parameters so that both can be passed together as
 * one argument.
 */
using SCM.WMS7.DTO.Other;
using FENLARIA.WMS7.DTO.Other;

namespace FENLARIA.WMS7.Service.Common.Processor.BillingCharge
{
    public class BillingChargePara
    {
        /// <summary>
        /// 服务类型
        /// </summary>
        public RateContractType RateType { get; set; }

        /// <summary>
        /// 混仓方式算法
        /// </summary>
        public PriceMethodPara PriceMethod { get; set; }

    }
}
