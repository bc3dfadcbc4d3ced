/*
 * When the template's IS_NEW_SKU flag is "Y", pairs each customer that has collect-pick
 * assignments in skuOrderDetails with a free grid port of type "50", and exposes the pairs through
 * CustomerDistributionPorts. It fails early if there are fewer ports than customers. It then
 * orders the customers by how many distinct collect-pick SKUs they have, passes that list to
 * CalcCustomerSkuSimilar, and hands out ports one GRID_PORT_UDF1 group at a time in the list's
 * order. A final count check fails the wave if any customer is left without a port.
 */
using System.Linq.Expressions;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.ExceptionEx;
using System.Collections.Generic;
using Quantum.FrameWorkCore.WebUI;
using System.Linq;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo
{
    public class CalculatorPickTaskInfoCalcCustomerGridPortDecorator : CalculatorPickTaskInfoDecorator
    {
        /// <summary>
        /// Stays null when the template flag is off, because Decorator returns before
        /// CalcCustomerDistributionPort creates it. Once that method runs, the list exists even if
        /// no customer qualifies, so callers then get an empty list.
        /// </summary>
        List<wave_pick_task_customer_split> customerDistributionPorts;
        public CalculatorPickTaskInfoCalcCustomerGridPortDecorator(IWmsWorkContext unity) : base(unity)
        {
        }

        public override List<wave_pick_task_customer_split> CustomerDistributionPorts => customerDistributionPorts;

        protected override void Decorator()
        {
            if (!IsValid())
                return;

            CalcCustomerDistributionPort();
        }

        private bool IsValid()
        {
            return Template.IS_NEW_SKU == "Y";
        }

        private void CalcCustomerDistributionPort()//--需求 #73697 指派铺货格口的需求
        {
            /**
             * 考虑内配流程, 铺货托盘包含多个客户的SKU, 因此从格口绑定客户调整为生成拣选行的时候,绑定格口和客户的关系,
             * 生成波次单时候,需要确定好客户格口关系,然后规划拣选任务,货架区集货格口有多少就生成多少托盘
             * */
                        //step1:获取铺货门店数量
            customerDistributionPorts = new List<wave_pick_task_customer_split>();
            // A customer counts once here if any of its order details has at least one
            // collect-pick assignment. With no such customer, the result is the empty list created
            // above.
            var distributionCustomerIds = GetDistributionCustomerIds();
            if (distributionCustomerIds.Count == 0)
                return;

            //--step2: 可用格口数检测
            var distributionPorts = GetDistributionPorts();
            // Throws before any pairing when ports are fewer than customers, e.g. 5 free ports for
            // 6 customers.
            CheckDistributionPortQty(distributionCustomerIds, distributionPorts);

            //--step3:按客户SKU相似度+所拣数量排序2个维度排序
            var customerSortList =
                skuOrderDetails.SelectMany(x => x.Value)
                    .SelectMany(x => x.ASSIGN_INFO_LIST)
                    .Where(x => x.Mode == WavePickTaskMode.CollectPick)
                    .GroupBy(p => p.CustomerId)
                    .Select(
                        s => new WavePickTaskWaitingList
                        {
                            CUSTOMER_ID = s.Key,
                            SKU_ID_LIST = s.ToList().Select(e => e.Inv.SKU_ID).Distinct().ToList(),
                            SAME_SKU_RATE = decimal.Zero
                        })
                    .OrderByDescending(o => o.SKU_ID_LIST.Count).ToList();
            // The loop below hands out ports in whatever order this list has after this call.
            CalcCustomerSkuSimilar(customerSortList); //计算相似度

            //--step4:客户批量指派格口 Step3中按照客户排序后, 按照Step2中的客户数量, 有序指派客户格口
            foreach (var localWarehouseCustomerIds in distributionPorts
                .GroupBy(p => p.GRID_PORT_UDF1)
                .ToDictionary(k => k.Key, v => v.ToList()))
            {
                // Each GRID_PORT_UDF1 group takes as many customers from the head of the list as
                // it has ports, and those customers are then removed. Example: groups of 3 and 2
                // ports with 4 customers; the first group takes customers 1 to 3, the second puts
                // customer 4 on its first port, and the loop stops because the list is empty.
                var distributionQty = localWarehouseCustomerIds.Value.Count;
                var sortCustomerIds = customerSortList.Take(distributionQty)
                    .Select(p => p.CUSTOMER_ID)
                    .ToList();

                customerDistributionPorts.AddRange(
                    GenerateDistributionPort(sortCustomerIds, localWarehouseCustomerIds.Value));
                customerSortList.RemoveAll(p => sortCustomerIds.Contains(p.CUSTOMER_ID));
                if (customerSortList == null || !customerSortList.Any()) //沒有门店资料跳出
                    break;
            }

            // Compares counts only: throws when the number of pairs differs from the customer
            // count from GetDistributionCustomerIds, and names the customers that got no port.
            CheckCustomerAllDistributionPort(customerDistributionPorts, distributionCustomerIds);
        }

        private void CheckCustomerAllDistributionPort(List<wave_pick_task_customer_split> customerDistributionPorts,
            List<string> customerIds)
        {
            var excludeCustomerIds = customerIds.Except(customerDistributionPorts.Select(p => p.CUSTOMER_ID).Distinct().ToList()).ToList();
            if (customerDistributionPorts.Count != customerIds.Count)
                throw new BusinessException(
                    $"门店数[{customerIds.Count}],已指派格口数[{customerDistributionPorts.Count}],有门店[{string.Join(",", excludeCustomerIds)}]未指派格口,请检查!".R());
        }

        /// <summary>
        /// Pairs the i-th customer with the i-th port. The caller passes no more customers than
        /// ports, and ToList runs the projection at once, so the shared index advances in customer
        /// order.
        /// </summary>
        private List<wave_pick_task_customer_split> GenerateDistributionPort(List<string> customerIds,
            List<grid_port> distributionPorts)
        {
            var index = 0;
            return customerIds.Select(customerId => new wave_pick_task_customer_split
            {
                GUID = CommonMethod.GenerateGUID(),
                WAVE_ID = Wave.WAVE_ID,
                CUSTOMER_ID = customerId,
                GRID_PORT_ID_50 = distributionPorts[index++].GRID_PORT_ID
            }).ToList();
        }

        private void CheckDistributionPortQty(List<string> customerIds,
            List<grid_port> distributionPorts)
        {
            if (distributionPorts.Count < customerIds.Count)
                throw new BusinessException(string.Format("门店指派铺货格口失败,可用格口数量[{0}]不够门店数量[{1}]!".R(),
                    distributionPorts.Count, customerIds.Count));
        }

        private List<grid_port> GetDistributionPorts() =>
            Repo.GetQueryableByQuery<grid_port>(n =>
                n.GRID_PORT_TYPE == "50" && n.STATUS == GridPortStatus.New).ToList();


        private List<string> GetDistributionCustomerIds() => skuOrderDetails.SelectMany(n => n.Value)
                    .Where(n => n.ASSIGN_INFO_LIST.Any(m => m.Mode == WavePickTaskMode.CollectPick)).Select(n => n.CUSTOMER_ID)
                    .Distinct().ToList();

    }
}
