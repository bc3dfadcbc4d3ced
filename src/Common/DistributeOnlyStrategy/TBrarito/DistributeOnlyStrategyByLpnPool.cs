/*
 * Variant of DistributeOnlyStrategyByLpnPoolForMetro that uses the pack quantity as the pattay
 * quantity. It builds per-customer demand records ordered by a sequence read from CUSTOMER_UDF3,
 * then by customer id.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DistributeOnlyStrategy.TBrarito
{
    /// <summary>
    /// 按LPN池拆方
    /// </summary>
    public class DistributeOnlyStrategyByLpnPool : DistributeOnlyStrategyByLpnPoolForMetro
    {
        public DistributeOnlyStrategyByLpnPool(IWmsWorkContext unity) : base(unity)
        {
        }

        public override decimal GetPattayQty(DistributeDetailQueryDTO detail)
        {
            return GetPackQty(detail);
        }

        protected override List<CustomerDistributeInfo> BuildCustomerDistributeInfo(List<customer> customers, Dictionary<string, List<DistributeDetailQueryDTO>> groupCustomers, string defaultLpnType)
        {
            List<CustomerDistributeInfo> ci = new List<CustomerDistributeInfo>();
            foreach (var item in groupCustomers)
            {
                var lpnType = string.Empty;
                // When the customer is not found, lpnType stays an empty string, and the default
                // LPN type below is not applied. The default applies only when the customer's
                // CUSTOMER_LPN_TYPE is null.
                var customer = customers.FirstOrDefault(n => n.CUSTOMER_ID == item.Key);
                if (customer != null)
                {
                    lpnType = customer.CUSTOMER_LPN_TYPE;
                }
                // A missing, unparsable or zero UDF3 gives 0, which becomes decimal.MaxValue so
                // that customer sorts last; for example, "3" sorts before "" and "0".
                decimal.TryParse(customer?.CUSTOMER_UDF3, out decimal distrbuteSequence);
                distrbuteSequence = distrbuteSequence == 0 ? decimal.MaxValue : distrbuteSequence;
                CustomerDistributeInfo cdi = new CustomerDistributeInfo()
                {
                    CUSTOMER_ID = item.Key,
                    DISTRIBUTE_SEQUENCE = distrbuteSequence,
                    LPN_TYPE = lpnType ?? defaultLpnType,
                    DEMANDED_QTY = item.Value.Sum(n => n.DISTRIBUTE_QTY),
                    LPN_DISTRIBUTE_LIST = new Dictionary<string, decimal>()
                };
                // The remaining quantity starts equal to the full demand for the customer.
                cdi.SURPLUS_QTY = cdi.DEMANDED_QTY;
                ci.Add(cdi);
            }
            ci = ci.OrderBy(n => n.DISTRIBUTE_SEQUENCE).ThenBy(n => n.CUSTOMER_ID).ToList();
            return ci;
        }
    }
}
