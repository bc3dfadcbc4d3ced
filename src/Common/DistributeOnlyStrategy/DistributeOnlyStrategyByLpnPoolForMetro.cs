/*
 * Splits the received quantity of each LPN (received container) among the ordering customers of a
 * set of distribution detail lines, then maps those quantities back onto individual detail lines
 * and history rows. BuildDistributeGroup sums received quantities per LPN from the history rows
 * and loads LPN and customer records. It builds a per-customer demand list ordered by distribute
 * sequence and then customer id. It then allocates in phases: whole LPNs to customers whose LPN
 * type matches, then leftovers of partly used LPNs to neighbouring customers, then untouched LPNs
 * in order. BuildDistributeInfo turns each customer's per-LPN totals into pairs of detail lines
 * and sliced history rows.
 */
using Quantum.FrameWork.ServiceModel;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DistributeOnlyStrategy
{
    /// <summary>
    /// 分板只分板的业务逻辑(集配即时达业务用):
    /// 根据收货的LPN的总数量分配到订货明细定义的货主和SKU和批次信息下的订货客户上
    /// </summary>
    public abstract class DistributeOnlyStrategyByLpnPoolForMetro : IDistributeOnlyStrategy
    {
        #region 声明变量
        /// <summary>
        /// EF数据库连接
        /// </summary>
        private CrudRepositoryBase repo;

        /// <summary>
        /// Cache used to look up SKU records and SKU rules by owner and SKU id.
        /// </summary>
        private CacheOwnerInfo ownerInfo;
        #endregion

        /// <summary>
        /// Both dependencies are resolved once from the work context and shared by every method.
        /// </summary>
        protected DistributeOnlyStrategyByLpnPoolForMetro(IWmsWorkContext unity)
        {
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.ownerInfo = unity.Resolve<CacheOwnerInfo>();
        }

        #region 抽象方法
        /// <summary>
        /// 获取按数量分摊的分配数量
        /// </summary>
        /// <param name="detail"></param>
        /// <returns></returns>
        public virtual decimal GetPattayQty(DistributeDetailQueryDTO detail)
        {
            // The rule comes from the owner and SKU of the given detail; BuildDistributeGroup
            // passes only the first detail, so one threshold serves the whole batch.
            sku_rule skuRule = GetSkuRule(detail);

            // A missing or non-positive bottoming quantity yields 0, which lets every non-STD
            // customer and every LPN pass the phase-one thresholds.
            if (skuRule.PICK_BOTTOMING_QTY != null && skuRule.PICK_BOTTOMING_QTY > 0)
            {
                return skuRule.PICK_BOTTOMING_QTY.Value;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// 获取商品箱规
        /// </summary>
        /// <param name="detail"></param>
        /// <returns></returns>
        protected decimal GetPackQty(DistributeDetailQueryDTO detail)
        {
            // Resolves the SKU from the cache and then reads its level "4" pack row. It returns
            // that row's PACK_QTY, or 0 when there is no level 4 row.
            sku skuInfo = ownerInfo.GetSku(detail.OWNER_ID, detail.SKU_ID, false);
            pack_detail packLevel4 = repo.Get<pack_detail>(n => n.PACK_ID == skuInfo.PACK_ID && n.PACK_LEVEL == "4", false);
            if (packLevel4 != null)
            {
                return packLevel4.PACK_QTY.Value;
            }
            return 0;
        }
        #endregion

        #region 虚方法
        /// <summary>
        /// 获取需要分配到订货客户信息
        /// </summary>
        /// <param name="customers"></param>
        /// <param name="groupCustomers"></param>
        /// <param name="defaultLpnType"></param>
        /// <returns></returns>
        protected virtual List<CustomerDistributeInfo> BuildCustomerDistributeInfo(List<customer> customers, Dictionary<string, List<DistributeDetailQueryDTO>> groupCustomers, string defaultLpnType)
        {
            // Builds one entry per customer group; the demand is the sum of DISTRIBUTE_QTY over
            // that customer's detail lines.
            List<CustomerDistributeInfo> customerDistInfo = new List<CustomerDistributeInfo>();
            foreach (KeyValuePair<string, List<DistributeDetailQueryDTO>> item in groupCustomers)
            {
                string lpnType = string.Empty;
                customer customer = customers.FirstOrDefault(n => n.CUSTOMER_ID == item.Key);
                if (customer != null)
                {
                    // lpnType stays an empty string when no customer record is found, so the
                    // fallback below only applies when CUSTOMER_LPN_TYPE itself is null; an empty
                    // type later keeps the customer out of phase one.
                    lpnType = customer.CUSTOMER_LPN_TYPE;
                }
                CustomerDistributeInfo addItem = new CustomerDistributeInfo
                {
                    CUSTOMER_ID = item.Key,
                    DISTRIBUTE_SEQUENCE = customer?.DISTRIBUTE_SEQUENCE,
                    LPN_TYPE = lpnType ?? defaultLpnType,
                    DEMANDED_QTY = item.Value.Sum(m => m.DISTRIBUTE_QTY),
                    LPN_DISTRIBUTE_LIST = new Dictionary<string, decimal>()
                };
                // Remaining demand starts at the full demand and is reduced by every allocation in
                // both phases.
                addItem.SURPLUS_QTY = addItem.DEMANDED_QTY;
                customerDistInfo.Add(addItem);
            }

            // Null sequences sort first. This order sets the customer positions used by the
            // neighbour search and the processing order of the last phase and of
            // BuildDistributeInfo.
            customerDistInfo = customerDistInfo.OrderBy(n => n.DISTRIBUTE_SEQUENCE).ThenBy(n => n.CUSTOMER_ID).ToList();
            return customerDistInfo;
        }
        #endregion

        #region 接口实现
        /// <summary>
        /// 构建分板结果
        /// </summary>
        /// <param name="distributes"></param>
        /// <param name="histories"></param>
        /// <returns></returns>
        public List<KeyValuePair<List<DistributeDetailQueryDTO>, List<receipt_detail_history>>> BuildDistributeGroup(List<DistributeDetailQueryDTO> distributes, List<receipt_detail_history> histories)
        {
            // Nothing to split without both demand and receipts, so an empty result is returned
            // rather than an exception.
            if (distributes == null || distributes.Count == 0 || histories == null || histories.Count == 0)
            {
                return new List<KeyValuePair<List<DistributeDetailQueryDTO>, List<receipt_detail_history>>>();
            }

            #region 准备数据
            // Only this item feeds GetPattayQty, so the bottoming threshold is taken from its
            // owner and SKU.
            DistributeDetailQueryDTO firstItem = distributes.First();
            // Kept as a grouping query; it is enumerated again here and later inside
            // BuildDistributeInfo to slice the history rows per LPN.
            var receivedlpnGroup = histories.GroupBy(n => n.LPN_ID);

            // A null RECEIVED_QTY counts as 0, so an LPN whose rows are all null gets a total of
            // 0.
            var receivedQtyGroupByLpn = receivedlpnGroup.Select(n => new { LPN_ID = n.Key, RECEIVED_QTY = n.Sum(m => m.RECEIVED_QTY.GetValueOrDefault()) });

            List<string> lpnIds = receivedQtyGroupByLpn.Select(n => n.LPN_ID).ToList();
            List<lpn> lpns = GetLpns(lpnIds);

            // Keyed by customer id; reused by BuildCustomerDistributeInfo for demand and by
            // BuildDistributeInfo to find each customer's detail lines.
            Dictionary<string, List<DistributeDetailQueryDTO>> groupCustomers = distributes.GroupBy(n => n.CUSTOMER_ID).ToDictionary(n => n.Key, n => n.ToList());
            List<string> customerIds = groupCustomers.Keys.ToList();
            List<customer> customers = GetCustomers(customerIds);

            decimal bottomQty = GetPattayQty(firstItem);

            // Type used when a customer's or LPN's type field is null, so such customers and LPNs
            // can still match each other in phase one.
            string defaultLpnType = "Zero";
            List<CustomerDistributeInfo> customerDistInfo = BuildCustomerDistributeInfo(customers, groupCustomers, defaultLpnType);
            #endregion

            #region 计算收货LPN剩余量
            //先计算仓库箱并排序
            List<DistributeLpnInfo> receivedLpnInfo = new List<DistributeLpnInfo>();
            foreach (var receivedLpn in receivedQtyGroupByLpn)
            {
                // Like the customer case: an LPN with no record keeps an empty type and cannot
                // match in phase one, while a null LPN_TYPE_SC becomes "Zero".
                string lpnType = string.Empty;
                lpn lpn = lpns.FirstOrDefault(n => n.LPN_ID == receivedLpn.LPN_ID);
                if (lpn != null)
                {
                    lpnType = lpn.LPN_TYPE_SC;
                }
                DistributeLpnInfo addItem = new DistributeLpnInfo
                {
                    LPN_ID = receivedLpn.LPN_ID,
                    LPN_TYPE = lpnType ?? defaultLpnType,
                    INV_QTY = receivedLpn.RECEIVED_QTY
                };

                // SURPLUS_QTY equal to INV_QTY makes IS_WHOLE_LPN true until some quantity is
                // taken from this LPN.
                addItem.SURPLUS_QTY = addItem.INV_QTY;
                receivedLpnInfo.Add(addItem);
            }

            // Ordering by LPN_ID sets the order in which leftover LPNs are handed out in the later
            // phases.
            receivedLpnInfo = receivedLpnInfo.OrderBy(n => n.LPN_ID).ToList();
            #endregion

            #region 先根据箱子的类型和客户需求的类型进行第一次分配
            // Customers of type "STD" never take part in the type-matched first allocation.
            string[] invalidLpnType = new string[] { "STD" };
            // A customer qualifies only if its demand reaches the bottoming quantity. For example,
            // with bottomQty 6, a customer demanding 4 is skipped here and can only receive
            // quantity in the later phases.
            List<CustomerDistributeInfo> allocCustomer = customerDistInfo
                .Where(n => n.DEMANDED_QTY >= bottomQty && !string.IsNullOrEmpty(n.LPN_TYPE) && !invalidLpnType.Contains(n.LPN_TYPE))
                .OrderBy(n => n.LPN_TYPE).ToList();
            if (allocCustomer.Count > 0)
            {
                //可用箱类型
                List<string> availLpnTypes = allocCustomer.Select(n => n.LPN_TYPE).Distinct().ToList();
                //可用箱
                List<DistributeLpnInfo> availLpn = receivedLpnInfo.Where(n => n.INV_QTY >= bottomQty && availLpnTypes.Contains(n.LPN_TYPE)).ToList();

                if (availLpn.Count > 0)
                {
                    //可用箱按箱类型分组
                    Dictionary<string, List<DistributeLpnInfo>> availLpnDict = availLpn.GroupBy(n => n.LPN_TYPE)
                        .ToDictionary(n => n.Key, n => n.OrderByDescending(m => m.INV_QTY).ToList());

                    //需要分配的客户按箱类型分组,优先分配类型相同的且数量较大的
                    foreach (var item in allocCustomer.GroupBy(n => n.LPN_TYPE))
                    {
                        // A customer type with no matching LPN is skipped and left for the later
                        // phases.
                        if (availLpnDict.ContainsKey(item.Key))
                        {
                            List<DistributeLpnInfo> allocLpnDict = availLpnDict[item.Key];
                            // Customers of the same type start in descending order of remaining
                            // demand.
                            List<CustomerDistributeInfo> sameLpnCustomer = item.OrderByDescending(n => n.SURPLUS_QTY).ToList();

                            //只要收货箱不为空,未分配客户也不为空,则一直分
                            while (sameLpnCustomer.Count > 0 && allocLpnDict.Count > 0)
                            {
                                //先拿出订货最多的客户进行分配
                                CustomerDistributeInfo customer = sameLpnCustomer.First();
                                //分配数量在收货箱中去除超额分配并且小于瓶底数的箱
                                List<DistributeLpnInfo> removeItem = new List<DistributeLpnInfo>();

                                //这里只考虑服务完一个客户的情况下找第二大的客户(不考虑二拆一的情况)
                                //因为如果二拆一的话一定会把客户分成两部分但是归属同一个客户,上层应用会拆成两单

                                //如果可用箱最大剩余量小于等于客户最大剩余量,则交给客户,并删掉该箱
                                DistributeLpnInfo lpnInfo = allocLpnDict.First();
                                //计算客户应分配箱数量
                                decimal allocQty = 0;
                                // When the LPN fits inside the customer's remaining demand, the
                                // customer takes it all. For example, an LPN of 10 and a customer
                                // needing 15 leave the customer with 5 and the LPN with 0, and the
                                // LPN leaves the type list.
                                if (lpnInfo.SURPLUS_QTY <= customer.SURPLUS_QTY)
                                {
                                    allocQty = lpnInfo.SURPLUS_QTY;
                                    customer.SURPLUS_QTY -= lpnInfo.SURPLUS_QTY;
                                    lpnInfo.SURPLUS_QTY = 0;
                                    removeItem.Add(lpnInfo);
                                }
                                else
                                {
                                    // Otherwise the customer's demand is filled from the LPN. The
                                    // LPN stays in the type list only if its remainder still
                                    // reaches bottomQty. For example, an LPN of 20, a customer
                                    // needing 15 and a bottomQty of 6 leave 5, so the LPN drops
                                    // out here but keeps 5 for the later phases.
                                    allocQty = customer.SURPLUS_QTY;
                                    lpnInfo.SURPLUS_QTY -= customer.SURPLUS_QTY;
                                    customer.SURPLUS_QTY = 0;
                                    if (lpnInfo.SURPLUS_QTY < bottomQty)
                                    {
                                        removeItem.Add(lpnInfo);
                                    }
                                }
                                if (!customer.LPN_DISTRIBUTE_LIST.ContainsKey(lpnInfo.LPN_ID))
                                {
                                    customer.LPN_DISTRIBUTE_LIST.Add(lpnInfo.LPN_ID, 0);
                                }
                                // Records the last customer served from this LPN. Phase two uses
                                // it as the anchor for the neighbour search, and that customer has
                                // just had its demand set to 0 whenever the LPN is left partly
                                // used.
                                lpnInfo.DISTRIBUTE_CUSTOMER_ID = customer.CUSTOMER_ID;
                                customer.LPN_DISTRIBUTE_LIST[lpnInfo.LPN_ID] += allocQty;

                                //处理被删除的箱
                                foreach (DistributeLpnInfo item2 in removeItem)
                                {
                                    // Exhausted or under-threshold LPNs leave the type list; only
                                    // fully emptied ones are also dropped from availLpn.
                                    allocLpnDict.Remove(item2);
                                    if (item2.SURPLUS_QTY == 0)
                                    {
                                        availLpn.Remove(item2);
                                    }
                                }

                                // No LPN of this type remains, so the remaining customers of the
                                // type wait for the later phases.
                                if (allocLpnDict.Count == 0)
                                {
                                    break;
                                }
                                else
                                {
                                    //如果箱列表还有箱,则按订货数量由大到小排序
                                    sameLpnCustomer = item.Where(n => n.SURPLUS_QTY > 0).OrderByDescending(n => n.SURPLUS_QTY).ToList();
                                }
                            }
                        }
                    }
                }
            }
            #endregion

            #region 然后分配收货箱的剩余数量
            // Only LPNs with a remainder are kept. Key true holds LPNs that phase one partly used
            // (remainder below INV_QTY), and key false holds untouched ones.
            Dictionary<bool, List<DistributeLpnInfo>> dictlpnInfo = receivedLpnInfo
                .Where(n => n.SURPLUS_QTY > 0).GroupBy(n => !n.IS_WHOLE_LPN).ToDictionary(n => n.Key, n => n.ToList());

            if (dictlpnInfo.Count > 0)
            {
                //增量分配
                decimal increAllocQty = customerDistInfo.Sum(n => n.SURPLUS_QTY);
                if (increAllocQty > 0 && dictlpnInfo.ContainsKey(true))
                {
                    List<DistributeLpnInfo> lpnInfo = dictlpnInfo[true];
                    foreach (DistributeLpnInfo supportLpn in lpnInfo)
                    {
                        // A partly used LPN needs its anchor customer from phase one; without one
                        // a business exception is thrown with the resource message.
                        if (string.IsNullOrEmpty(supportLpn.DISTRIBUTE_CUSTOMER_ID))
                        {
                            throw new BusinessException(C.R("DistributeOnlyStrategy_000001"));
                        }
                        // Position of the anchor in the sequence-ordered customer list; the search
                        // visits customers around it, never the anchor itself.
                        int customerIndex = customerDistInfo.FindIndex(n => n.CUSTOMER_ID == supportLpn.DISTRIBUTE_CUSTOMER_ID);
                        // sequeue is the distance from the anchor, direct chooses after (true) or
                        // before (false), and outAddDirect is set once an index falls outside the
                        // list.
                        int sequeue = 1;
                        bool direct = true;
                        bool prevDirect = true;
                        bool outAddDirect = false;
                        while (increAllocQty > 0)
                        {
                            int alloCustomerIndex = 0;
                            // The search alternates sides at growing distance. With the anchor at
                            // 2 of 5 customers it visits 3, 1, 4, 0.
                            if (direct)
                            {
                                alloCustomerIndex = customerIndex + sequeue;
                            }
                            else
                            {
                                alloCustomerIndex = customerIndex - sequeue;
                            }
                            // After an index has fallen outside the list, the direction stops
                            // toggling and the distance grows by one each turn. For example, with
                            // the anchor at 0 of 4 customers it visits 1, then -1 (skipped), then
                            // 2 and 3.
                            if (!outAddDirect)
                            {
                                direct = !direct;
                                if (direct == prevDirect)
                                {
                                    sequeue++;
                                }
                            }
                            else
                            {
                                sequeue++;
                            }
                            // Out-of-range indexes are skipped without allocating.
                            if (alloCustomerIndex > customerDistInfo.Count - 1 || alloCustomerIndex < 0)
                            {
                                outAddDirect = true;
                                continue;
                            }
                            else
                            {
                                CustomerDistributeInfo targetCustomer = customerDistInfo[alloCustomerIndex];
                                // A neighbour with nothing left to receive is skipped and the
                                // search moves on.
                                if (targetCustomer.SURPLUS_QTY == 0)
                                {
                                    continue;
                                }
                                //计算客户应分配箱数量
                                decimal allocQty = 0;
                                // The allocation is the smaller of the LPN's remainder and the
                                // neighbour's remaining demand, and both sides are reduced by it.
                                if (supportLpn.SURPLUS_QTY <= targetCustomer.SURPLUS_QTY)
                                {
                                    allocQty = supportLpn.SURPLUS_QTY;
                                    targetCustomer.SURPLUS_QTY -= supportLpn.SURPLUS_QTY;
                                    supportLpn.SURPLUS_QTY = 0;
                                }
                                else
                                {
                                    allocQty = targetCustomer.SURPLUS_QTY;
                                    supportLpn.SURPLUS_QTY -= targetCustomer.SURPLUS_QTY;
                                    targetCustomer.SURPLUS_QTY = 0;
                                }
                                // Adds to any quantity this customer already received from the
                                // same LPN, so phases accumulate into one entry per LPN.
                                if (!targetCustomer.LPN_DISTRIBUTE_LIST.ContainsKey(supportLpn.LPN_ID))
                                {
                                    targetCustomer.LPN_DISTRIBUTE_LIST.Add(supportLpn.LPN_ID, 0);
                                }
                                targetCustomer.LPN_DISTRIBUTE_LIST[supportLpn.LPN_ID] += allocQty;
                                increAllocQty -= allocQty;
                                // This LPN is used up, so the search ends and the next partly used
                                // LPN gets its own anchor and search.
                                if (supportLpn.SURPLUS_QTY == 0)
                                {
                                    break;
                                }
                                continue;
                            }
                        }
                        // All demand is met, so the remaining partly used LPNs keep their
                        // remainder unassigned.
                        if (increAllocQty == 0)
                        {
                            break;
                        }
                    }
                }

                //全量分配
                if (increAllocQty > 0 && dictlpnInfo.ContainsKey(false))
                {
                    List<DistributeLpnInfo> supportLpns = dictlpnInfo[false];
                    // A deferred query: each enumeration rechecks SURPLUS_QTY, so customers filled
                    // by an earlier LPN are skipped.
                    IEnumerable<CustomerDistributeInfo> customersWithSurplusQty = customerDistInfo.Where(n => n.SURPLUS_QTY > 0);
                    for (int index = 0; index < supportLpns.Count; index++)
                    {
                        DistributeLpnInfo supportLpn = supportLpns[index];
                        // One LPN can serve several customers in turn. For example, with customers
                        // needing 3 and 5 and an LPN of 6, the first gets 3 and the second gets 3,
                        // and the next LPN starts with the second customer's remaining 2.
                        foreach (CustomerDistributeInfo customer in customersWithSurplusQty)
                        {
                            //计算客户应分配箱数量
                            decimal allocQty = 0;
                            if (supportLpn.SURPLUS_QTY <= customer.SURPLUS_QTY)
                            {
                                allocQty = supportLpn.SURPLUS_QTY;
                                customer.SURPLUS_QTY -= supportLpn.SURPLUS_QTY;
                                supportLpn.SURPLUS_QTY = 0;
                            }
                            else
                            {
                                allocQty = customer.SURPLUS_QTY;
                                supportLpn.SURPLUS_QTY -= customer.SURPLUS_QTY;
                                customer.SURPLUS_QTY = 0;
                            }
                            if (!customer.LPN_DISTRIBUTE_LIST.ContainsKey(supportLpn.LPN_ID))
                            {
                                customer.LPN_DISTRIBUTE_LIST.Add(supportLpn.LPN_ID, 0);
                            }
                            customer.LPN_DISTRIBUTE_LIST[supportLpn.LPN_ID] += allocQty;
                            increAllocQty -= allocQty;
                            // The LPN is used up, so the customer loop stops and the next LPN
                            // starts from the first customer still needing quantity.
                            if (supportLpn.SURPLUS_QTY == 0)
                            {
                                break;
                            }
                        }
                        if (increAllocQty > 0)
                        {
                            // Reapplies the same filter; customers still short are offered the
                            // next LPN, while an LPN left over after every customer is served
                            // keeps its remainder.
                            customersWithSurplusQty = customersWithSurplusQty.Where(n => n.SURPLUS_QTY > 0);
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }

            #endregion

            // Converts the per-customer, per-LPN totals into detail and history pairs.
            return BuildDistributeInfo(customerDistInfo, groupCustomers, receivedlpnGroup);
        }
        #endregion

        /// <summary>
        /// 获取该商品该客户的订货规则
        /// </summary>
        /// <param name="firstItem"></param>
        /// <returns></returns>
        protected virtual sku_rule GetSkuRule(DistributeDetailQueryDTO firstItem)
        {
            // Looked up by owner and SKU of the given detail through the cache; overridable by
            // subclasses.
            return ownerInfo.GetSkuRule(firstItem.OWNER_ID, firstItem.SKU_ID);
        }

        #region 复杂方法
        /// <summary>
        /// 构造分板结果,分板数量尽量等于订单数量
        /// </summary>
        /// <param name="customerDistributeInfo"></param>
        /// <param name="groupCustomers"></param>
        /// <param name="receivedlpnGroup"></param>
        /// <returns></returns>
        private List<KeyValuePair<List<DistributeDetailQueryDTO>, List<receipt_detail_history>>> BuildDistributeInfo(List<CustomerDistributeInfo> customerDistributeInfo, Dictionary<string, List<DistributeDetailQueryDTO>> groupCustomers, IEnumerable<IGrouping<string, receipt_detail_history>> receivedlpnGroup)
        {
            List<KeyValuePair<List<DistributeDetailQueryDTO>, List<receipt_detail_history>>> results = new List<KeyValuePair<List<DistributeDetailQueryDTO>, List<receipt_detail_history>>>();
            // One remaining-quantity tracker per history row, grouped by LPN. It is shared across
            // all customers, so quantity one customer takes from a row is not offered again to the
            // next.
            Dictionary<string, List<SurplusInfo<receipt_detail_history>>> histories = receivedlpnGroup.ToDictionary(n => n.Key, n => n.Select(m => new SurplusInfo<receipt_detail_history>
            {
                SURPLUS = m,
                SURPLUS_QTY = m.RECEIVED_QTY.GetValueOrDefault()
            }).ToList());

            // Customers are handled in sequence order, so earlier customers take the earliest
            // history rows of a shared LPN.
            foreach (CustomerDistributeInfo customer in customerDistributeInfo)
            {
                // A customer that received nothing produces no result entry.
                if (customer.LPN_DISTRIBUTE_LIST.Count == 0)
                {
                    continue;
                }
                // This customer's detail lines, each with its remaining DISTRIBUTE_QTY to cover.
                List<SurplusInfo<DistributeDetailQueryDTO>> currentDistributes = groupCustomers[customer.CUSTOMER_ID].Select(n => new SurplusInfo<DistributeDetailQueryDTO>
                {
                    SURPLUS = n,
                    SURPLUS_QTY = n.DISTRIBUTE_QTY
                }).ToList();

                // index points at the first detail line not yet fully covered. It persists across
                // this customer's LPNs, so the next LPN continues with the same line.
                int index = 0;
                // Collects the history slices for the detail lines gathered since the last emitted
                // result.
                Dictionary<DistributeDetailQueryDTO, List<receipt_detail_history>> surplusTotals = new Dictionary<DistributeDetailQueryDTO, List<receipt_detail_history>>();

                foreach (KeyValuePair<string, decimal> allocLpn in customer.LPN_DISTRIBUTE_LIST)
                {
                    // An allocated LPN with no history rows contributes nothing.
                    if (!histories.ContainsKey(allocLpn.Key))
                    {
                        continue;
                    }
                    List<SurplusInfo<receipt_detail_history>> receivedHistory = histories[allocLpn.Key];
                    // Quantity this customer was allocated from this LPN, used up as slices are
                    // cut.
                    decimal receivedHistoryQty = allocLpn.Value;

                    List<receipt_detail_history> clearLpn = new List<receipt_detail_history>();
                    for (int dtailIndex = index; dtailIndex < currentDistributes.Count; dtailIndex++)
                    {
                        decimal distributeResue = currentDistributes[dtailIndex].SURPLUS_QTY;

                        foreach (SurplusInfo<receipt_detail_history> item in receivedHistory)
                        {
                            // History rows already drained by earlier slices are skipped.
                            if (item.SURPLUS_QTY == 0)
                            {
                                clearLpn.Add(item.SURPLUS);
                                continue;
                            }

                            decimal allocHistoryQty = 0;
                            // A slice is capped by the row's remaining quantity and by the
                            // customer's remaining allocation from this LPN, and below by the
                            // detail line's need. For example, with 8 left on the row, 5 allocated
                            // and a line needing 3, the slice is 3, leaving 5 on the row, 2 of the
                            // allocation and a covered line.
                            if (item.SURPLUS_QTY > receivedHistoryQty)
                            {
                                allocHistoryQty = receivedHistoryQty;
                            }
                            else
                            {
                                allocHistoryQty = item.SURPLUS_QTY;
                            }

                            decimal allocDistributeQty = 0;
                            if (distributeResue >= allocHistoryQty)
                            {
                                allocDistributeQty = allocHistoryQty;
                                distributeResue -= allocHistoryQty;
                            }
                            else
                            {
                                allocDistributeQty = distributeResue;
                                distributeResue = 0;
                            }

                            item.SURPLUS_QTY -= allocDistributeQty;
                            receivedHistoryQty -= allocDistributeQty;

                            if (!surplusTotals.ContainsKey(currentDistributes[dtailIndex].SURPLUS))
                            {
                                surplusTotals.Add(currentDistributes[dtailIndex].SURPLUS, new List<receipt_detail_history>());
                            }
                            currentDistributes[dtailIndex].SURPLUS_QTY -= allocDistributeQty;
                            //这里需要聚合,否则将会把同一个箱占用的数量拆开,导致生成重复的箱
                            receipt_detail_history tempHistory = WmsAutoMapper.Mapper.Map<receipt_detail_history, receipt_detail_history>(item.SURPLUS);
                            tempHistory.RECEIVED_QTY = allocDistributeQty;
                            surplusTotals[currentDistributes[dtailIndex].SURPLUS].Add(tempHistory);

                            // The detail line is covered, so its collected details and slices are
                            // emitted as one result, the collection is reset and index moves to
                            // the next line.
                            if (distributeResue == 0)
                            {
                                index += 1;
                                //将一个明细作为单独结果返回
                                results.Add(new KeyValuePair<List<DistributeDetailQueryDTO>, List<receipt_detail_history>>(surplusTotals.Keys.ToList(), surplusTotals.Values.SelectMany(n => n).ToList()));
                                surplusTotals.Clear();
                                break;
                            }
                            // This LPN's allocation is used up, so row processing ends.
                            if (receivedHistoryQty == 0)
                            {
                                break;
                            }
                        }
                        // Also leaves the detail loop, so the customer's next LPN resumes at the
                        // same uncovered line.
                        if (receivedHistoryQty == 0)
                        {
                            break;
                        }
                    }
                }

                //处理本客户内可能存在的拆的结果
                if (surplusTotals.Count > 0)
                {
                    // Lines left partly covered after all of this customer's LPNs are emitted
                    // together as a final result for the customer.
                    results.Add(new KeyValuePair<List<DistributeDetailQueryDTO>, List<receipt_detail_history>>(surplusTotals.Keys.ToList(), surplusTotals.Values.SelectMany(n => n).ToList()));
                }
            }
            return results;
        }
        #endregion

        #region 数据库方法
        /// <summary>
        /// 获取LPN信息
        /// </summary>
        /// <param name="lpnIds"></param>
        /// <returns></returns>
        protected virtual List<lpn> GetLpns(List<string> lpnIds)
        {
            // Loads the LPN records whose ids appear among the received LPNs.
            return repo.GetByQuery<lpn>(n => lpnIds.Contains(n.LPN_ID), true, false);
        }

        /// <summary>
        /// 获取客户信息
        /// </summary>
        /// <param name="customerIds"></param>
        /// <returns></returns>
        protected virtual List<customer> GetCustomers(List<string> customerIds)
        {
            // Loads the customer records for the customers present in the distribution details.
            return repo.GetByQuery<customer>(n => customerIds.Contains(n.CUSTOMER_ID), true, false);
        }
        #endregion

        #region 内部类

        /// <summary>
        /// Per-customer allocation state shared by all phases. LPN_DISTRIBUTE_LIST maps LPN_ID to
        /// the total quantity this customer received from it.
        /// </summary>
        protected class CustomerDistributeInfo
        {
            /// <summary>
            /// 客户编码
            /// </summary>
            public string CUSTOMER_ID { get; set; }

            /// <summary>
            /// 客户配置的分板顺序
            /// </summary>
            public decimal? DISTRIBUTE_SEQUENCE { get; set; }

            /// <summary>
            /// 承运单元类型
            /// </summary>
            public string LPN_TYPE { get; set; }

            /// <summary>
            /// 要求分配的数量
            /// </summary>
            public decimal DEMANDED_QTY { get; set; }

            /// <summary>
            /// 还需要分配的数量
            /// </summary>
            public decimal SURPLUS_QTY { get; set; }

            /// <summary>
            /// 已分配箱的信息
            /// </summary>
            public Dictionary<string, decimal> LPN_DISTRIBUTE_LIST { get; set; }
        }

        /// <summary>
        /// Per received LPN state: INV_QTY is the summed received quantity, and SURPLUS_QTY is what
        /// is still unassigned.
        /// </summary>
        private class DistributeLpnInfo
        {
            /// <summary>
            /// LPN ID
            /// </summary>
            public string LPN_ID { get; set; }

            /// <summary>
            /// 收货箱承运单元类型
            /// </summary>
            public string LPN_TYPE { get; set; }

            /// <summary>
            /// 可分配的数量
            /// </summary>
            public decimal INV_QTY { get; set; }

            /// <summary>
            /// 剩余的数量
            /// </summary>
            public decimal SURPLUS_QTY { get; set; }

            /// <summary>
            /// 是整箱
            /// </summary>
            public bool IS_WHOLE_LPN => SURPLUS_QTY == INV_QTY;

            /// <summary>
            /// 收货箱优先分配到的客户
            /// </summary>
            public string DISTRIBUTE_CUSTOMER_ID { get; set; }
        }

        /// <summary>
        /// Pairs a detail line or history row with its remaining quantity while BuildDistributeInfo
        /// cuts slices.
        /// </summary>
        private class SurplusInfo<T>
        {
            /// <summary>
            /// 剩余量
            /// </summary>
            public T SURPLUS { get; set; }

            /// <summary>
            /// 剩余可分配数量
            /// </summary>
            public decimal SURPLUS_QTY { get; set; }
        }
        #endregion
    }
}
