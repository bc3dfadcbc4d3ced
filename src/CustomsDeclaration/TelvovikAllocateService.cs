/*
 * Reorders candidate inventory rows for one shipping order line, and for with-pallet orders also
 * filters them, based on the customer group's marker and the order type. AllocateStrategyExcute
 * loads the order header and line into instance fields and derives the up and down location lists
 * and the pallet pack quantity. It then routes to one of four handlers. Every helper reads those
 * fields, so they are valid only after that entry point has filled them during the same call. For
 * loose-code sales orders of SKUs whose SKU_UDF9 is "大口味", a trial allocation runs across the
 * whole order, and its outcome is stored in SO_UDF35 for later lines to reuse.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.Configration.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Setting.AllocateRule;
using SCM.WMS7.Model.Models.Common;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models.Extensions;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Strategy.InboundStrategy;
using SCM.WMS7.Service.CustomizedAllocateService.CustomsDeclaration;
using Autofac;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using SCM.Contract.WMS7.DTO.Query;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class TelvovikAllocateService : TelvovikService, ICustomizedAllocateStrategy
    {
        private CrudRepositoryBase crud;

        private CacheOwnerInfo ownerInfo;

        private List<string> saleOrderTypes;
        private List<string> transferOrderTypes;

        /// <summary>
        /// The order line, order header, pack ID and pallet quantity are overwritten on every
        /// AllocateStrategyExcute call, so one instance holds the state of only the order line it
        /// is currently working on.
        /// </summary>
        private v_shipping_detail_list vDetail;
        private v_shipping_list vOrder;
        private string skuPackId;
        private ISkuPackService packService;
        private decimal palletPackQty;

        /// <summary>
        /// Zone IDs split into an up group and a down group; their order in these lists becomes the
        /// rank order used by ZoneIdSortDic.
        /// </summary>
        private List<string> upZoneIdList;
        private List<string> downZoneIdList;
        private List<location> locs;
        /// <summary>
        /// LOC codes of the candidate rows that fall in up or down zones, ordered by zone then LOC,
        /// which LocIdSortDic turns into ranks.
        /// </summary>
        private List<string> upLocIds;
        private List<string> downLocIds;

        /// <summary>
        /// Resolves the repository, owner cache and pack service the strategy reads from the work context.
        /// </summary>
        public TelvovikAllocateService(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
            crud = unity.Resolve<CrudRepositoryBase>();
            ownerInfo = unity.Resolve<CacheOwnerInfo>();
            packService = unity.Resolve<ISkuPackService>();
        }

        /// <summary>
        /// Returns dataList unchanged when it is empty, options is null, the order line is missing,
        /// the customer group has no marker, or the order type is neither sale nor transfer;
        /// otherwise it returns a reordered or filtered new list.
        /// </summary>
        public List<vinventory> AllocateStrategyExcute(List<vinventory> dataList, string allocateStrategyId, AllocateInvOptions options = null)
        {
            if (dataList == null || !dataList.Any())
            {
                return dataList;
            }
            if (options == null)
            {
                return dataList;
            }
            vOrder = crud.Get<v_shipping_list>(p => p.SHIPPING_ORDER_ID == options.OrderId);
            vDetail = crud.Get<v_shipping_detail_list>(p => p.SHIPPING_ORDER_ID == options.OrderId && p.LINE_ID == options.LineId);
            if (vDetail == null)
            {
                return dataList;
            }
            if (IsDebug())
            {
                Debug("原始库存", dataList.JsonSerializer());
            }
            // Only locations that actually hold candidate stock are loaded, so the up and down LOC
            // lists cover only the rows being sorted.
            var locIds = dataList.Select(p => p.LOC).Distinct().ToList();
            locs = crud.GetByQuery<location>(p => locIds.Contains(p.LOC));
            upLocIds = locs.Where(p => upZoneIdList.Contains(p.ZONE_ID)).OrderBy(o => o.ZONE_ID).ThenBy(t => t.LOC).Select(p => p.LOC).ToList();
            downLocIds = locs.Where(p => downZoneIdList.Contains(p.ZONE_ID)).OrderBy(o => o.ZONE_ID).ThenBy(t => t.LOC).Select(p => p.LOC).ToList();
            skuPackId = ownerInfo.GetSku(vDetail.OWNER_ID, vDetail.SKU_ID).PACK_ID;
            packService.Register(new List<string>() { skuPackId });
            packService.Init(skuPackId);
            // The LPN pack level supplies the pallet size; a missing LPN pack yields 0, which the
            // next check rejects.
            palletPackQty = packService.LpnPack == null ? 0 : packService.LpnPack.PACK_QTY.GetValueOrDefault();
            // This throws before the customer group is even read, so any order line reaching this
            // point needs a pallet pack quantity, including lines that would otherwise be returned
            // unchanged.
            CheckPalletPackQty(palletPackQty);
            PrivateSysCodeQueryDTO customerGroup = GetPrivateSysCodeList("CustomerGroup", vOrder.CUSTOMER_GROUP);
            if (IsDebug())
            {
                Debug("客户组", customerGroup.JsonSerializer());
            }
            // The customer group's PRICODE_D_UDF1 carries the "散码" or "带板" marker that selects the
            // handler.
            if (customerGroup == null || string.IsNullOrEmpty(customerGroup.PRICODE_D_UDF1))
            {
                return dataList;
            }
            if (!IsHashPallet(customerGroup) && !IsWithPallet(customerGroup))
            {
                return dataList;
            }
            if (!IsSaleOrder(vOrder.ORDER_TYPE_SC) && !IsTransferOrder(vOrder.ORDER_TYPE_SC))
            {
                return dataList;
            }
            var res = new List<vinventory>();
            // A group whose marker holds both words takes the "带板" path, because this check comes
            // first.
            if (IsWithPallet(customerGroup))
            {
                // Sales orders rank up locations first, while transfer orders pass true and rank
                // down locations first.
                if (IsSaleOrder(vOrder.ORDER_TYPE_SC))
                {
                    //带板销售订单
                    res = ProcessWholePalletOrder(dataList);
                }
                else
                {
                    //带板调拨订单
                    res = ProcessWholePalletOrder(dataList, true);
                }
            }
            else
            {
                if (IsSaleOrder(vOrder.ORDER_TYPE_SC))
                {
                    //散码销售订单
                    res = ProcessHashSaleOrder(dataList, options);
                }
                else
                {
                    //散码调拨订单
                    res = ProcessHashPalletTransferOrder(dataList);
                }
            }
            if (IsDebug())
            {
                Debug("返回库存", res.JsonSerializer());
            }
            return res;
        }

        private void Debug(string tips, string data)
        {
            // The null-conditional reads let logging work even when the order line was not found.
            LogEx.LogInfo($"华远定制备货规则,订单【{vDetail?.SHIPPING_ORDER_ID}】行号【{vDetail?.LINE_ID}】【Tips】{tips}【DATA】{data}".R());
        }

        private bool IsDebug()
        {
            // Verbose logging is turned on per order by setting its SO_REMARK to "DEBUG" in any
            // letter case.
            return "DEBUG" == vOrder.SO_REMARK?.ToUpper();
        }

        private List<vinventory> ProcessHashSaleOrder(List<vinventory> dataList, AllocateInvOptions options)
        {
            var res = new List<vinventory>();
            var skuUdf = ownerInfo.GetSkuUdf(vDetail.OWNER_ID, vDetail.SKU_ID);
            // Any SKU_UDF9 other than "大口味" sorts down locations first with no trial calculation.
            if (skuUdf.SKU_UDF9 != "大口味")
            {
                #region 普通口味
                res = SortInv(dataList, true);
                #endregion
            }
            else
            {
                #region 大口味货品
                var compareResult = RatioCompare.MORE.ToString();
                // An empty SO_UDF35 means no line of this order has made the decision yet; once a
                // value is written below, later lines of the same order reuse it instead of
                // recalculating.
                if (string.IsNullOrEmpty(vOrder.SO_UDF35))
                {
                    var details = crud.GetByQuery<v_shipping_detail_list>(p => p.SHIPPING_ORDER_ID == options.OrderId);
                    var skuIds = details.Select(s => s.SKU_ID).ToList();
                    var invs = crud.GetByQuery<vinventory_std>(p => p.OWNER_ID == vOrder.OWNER_ID && skuIds.Contains(p.SKU_ID) && p.AVAILABLE_QTY > 0);
                    if (IsDebug())
                    {
                        Debug("散码销售订单所有货品库存", invs.JsonSerializer());
                    }
                    var skuQtyDic = details.GroupBy(p => p.SKU_ID).ToDictionary(k => k.Key, v => v.Sum(s => s.ORDER_QTY.Value));
                    var theSkuIds = crud.GetQueryableByQuery<sku_udf>(p => skuIds.Contains(p.SKU_ID) && p.SKU_UDF9 == "大口味").Select(p => p.SKU_ID).ToList();
                    // Order quantities are summed per SKU only for the order's "大口味" SKUs, so the
                    // first trial covers just those.
                    var skuQtyDicThe = details.Where(p => theSkuIds.Contains(p.SKU_ID)).ToList().GroupBy(p => p.SKU_ID).ToDictionary(k => k.Key, v => v.Sum(s => s.ORDER_QTY.Value));
                    var invsThe = invs.Where(p => theSkuIds.Contains(p.SKU_ID)).ToList();
                    if (IsDebug())
                    {
                        Debug("散码销售订单所有大口味货品库存", invsThe.JsonSerializer());
                    }

                    //模拟遍历货品销售数量，优先下叉车区
                    var rs = PreCalc(invsThe, skuQtyDicThe, true);

                    if (IsDebug())
                    {
                        Debug("散码销售订单下货场优先预算结果", rs.JsonSerializer());
                    }

                    // s1 and s2 total the trial quantities that landed in down zones and in up
                    // zones respectively.
                    var s1 = rs.Where(p => downZoneIdList.Contains(p.ZONE_ID)).Sum(s => s.INV_QTY);
                    var s2 = rs.Where(p => upZoneIdList.Contains(p.ZONE_ID)).Sum(s => s.INV_QTY);
                    var ownerI = ownerInfo.GetOwner(vDetail.OWNER_ID);
                    if (IsDebug())
                    {
                        Debug("货主自定义2比率", ownerI?.OWNER_UDF2);
                        Debug("下货场总备货:上货场总备货:订单总量", $"{s1}:{s2}:{vOrder.TOTAL_ORDER_QTY}");
                    }
                    decimal ratio = 0;
                    // OWNER_UDF2 holds the threshold ratio; if it does not parse, the threshold is
                    // 0 and the up-first retry runs only when the quotient is negative.
                    var bigRatio = decimal.TryParse(ownerI?.OWNER_UDF2, out ratio) ? ratio : 0;
                    // Example: s1 = 30, TOTAL_ORDER_QTY = 100, OWNER_UDF2 = "0.5" gives 0.3 < 0.5,
                    // so the up-first trial reruns over every SKU of the order; the result becomes
                    // LESS only if up zones alone reach the 100.
                    if (s1 / vOrder.TOTAL_ORDER_QTY.GetValueOrDefault() < bigRatio)
                    {
                        rs = PreCalc(invs, skuQtyDic, false);
                        if (IsDebug())
                        {
                            Debug("散码销售订单上货场优先预算结果", rs.JsonSerializer());
                        }
                        s2 = rs.Where(p => upZoneIdList.Contains(p.ZONE_ID)).Sum(s => s.INV_QTY);
                        if (IsDebug())
                        {
                            Debug("散码销售订单上货场优先,上货场总备货:订单总量", $"{s2}:{vOrder.TOTAL_ORDER_QTY}");
                        }
                        if (s2 >= vOrder.TOTAL_ORDER_QTY.GetValueOrDefault())
                        {
                            compareResult = RatioCompare.LESS.ToString();
                        }
                    }

                    // The decision is saved on the order's shipping_udf row so that later lines of
                    // the same order follow the same direction.
                    var orderUdf = crud.Get<shipping_udf>(p => p.SHIPPING_ORDER_ID == options.OrderId);
                    orderUdf.SO_UDF35 = compareResult;
                    AutoFillModelData(orderUdf);
                    crud.Update(orderUdf);
                }
                else
                {
                    compareResult = vOrder.SO_UDF35?.ToUpper();
                }
                // A stored MORE, or any value from the trial that stayed MORE, sorts down
                // locations first; every other value sorts up locations first.
                if (compareResult == RatioCompare.MORE.ToString())
                {
                    res = SortInv(dataList, true);
                }
                else
                {
                    res = SortInv(dataList, false);
                }
                #endregion
            }
            return res;
        }

        //模拟分配库存预算分配情况
        private List<vinventory_std> PreCalc(List<vinventory_std> invAllList, Dictionary<string, decimal> skuQtyDic, bool isDownFirst)
        {
            // Simulates allocation of each SKU's order quantity against the standard inventory
            // view and returns one row per location touched, with INV_QTY set to the amount taken
            // there.
            var resVs = new List<vinventory_std>();
            var zoneSortDic = ZoneIdSortDic(isDownFirst);
            foreach (var skuDic in skuQtyDic)
            {
                var invEachSku = invAllList.Where(p => p.SKU_ID == skuDic.Key).ToList();
                if (invEachSku != null && invEachSku.Any())
                {
                    decimal qty = skuDic.Value;
                    // Lots are consumed in ascending EXTERNAL_LOT order, and within a lot by the
                    // zone ranking laid over produce date, quantity and LOC.
                    foreach (var group in invEachSku.OrderBy(p => p.EXTERNAL_LOT).GroupBy(g => g.EXTERNAL_LOT).Select(g => new { g.Key, Value = g.ToList() }))
                    {
                        foreach (var inv in EnumerableExtensions.Sort(group.Value.OrderBy(p => p.PRODUCE_DATE).ThenBy(t => t.INV_QTY).ThenBy(o => o.LOC).ToList(), "ZONE_ID", zoneSortDic).ToList())
                        {
                            decimal tmpQty = 0;
                            // Example: with a need of 10 and rows offering 6 and then 8, the first
                            // row records 6, leaving 4 if GetDecReduce returns the difference; the
                            // second row records 4, and the loop stops.
                            if (qty > inv.AVAILABLE_QTY)
                            {
                                qty = CommonMethod.GetDecReduce(qty, inv.AVAILABLE_QTY);
                                tmpQty = inv.AVAILABLE_QTY.GetValueOrDefault();
                            }
                            else
                            {
                                tmpQty = qty;
                                qty = 0;
                            }
                            resVs.Add(new vinventory_std()
                            {
                                EXTERNAL_LOT = inv.EXTERNAL_LOT,
                                LOT = inv.LOT,
                                LOC = inv.LOC,
                                LPN_ID = inv.LPN_ID,
                                CASE_ID = inv.CASE_ID,
                                ZONE_ID = inv.ZONE_ID,
                                INV_QTY = tmpQty,
                                OWNER_ID = inv.OWNER_ID,
                                SKU_ID = inv.SKU_ID
                            });
                            if (qty <= 0)
                            {
                                break;
                            }
                        }
                        // The check is repeated here so that a satisfied SKU also leaves the lot
                        // loop, not only the loop over rows.
                        if (qty <= 0)
                        {
                            break;
                        }
                    }
                }
            }
            return resVs;
        }

        private List<vinventory> ProcessHashPalletTransferOrder(List<vinventory> dataList)
        {
            var res = new List<vinventory>();
            // When the order line names a lot, only rows of that lot are returned, ranked with up
            // locations first; rows of other lots are dropped.
            if (!string.IsNullOrEmpty(vDetail.EXTERNAL_LOT))
            {
                var invInThe = dataList.Where(p => p.EXTERNAL_LOT == vDetail.EXTERNAL_LOT).ToList();
                if (invInThe != null && invInThe.Any())
                {
                    var locSortDic = LocIdSortDic();
                    foreach (var item in invInThe.OrderBy(p => p.EXTERNAL_LOT).GroupBy(g => g.EXTERNAL_LOT).ToDictionary(k => k.Key, v => v.ToList()))
                    {
                        var invs = item.Value;
                        invs = EnumerableExtensions.Sort(invs, "LOC", locSortDic).ToList();
                        res.AddRange(invs);
                    }

                }
            }
            else
            {
                //其他情况，顺序不能乱
                res = dataList.OrderBy(p => p.EXTERNAL_LOT).ToList();
            }
            return res;
        }

        private List<vinventory> ProcessWholePalletOrder(List<vinventory> dataList, bool isDownFirst = false)
        {
            var res = new List<vinventory>();
            // Only rows that are whole pallets with nothing reserved survive; loose stock never
            // reaches a with-pallet order.
            var invWithWholePlletOrHash = dataList.Where(p => IsWholePalletInv(p)).ToList();
            if (!string.IsNullOrEmpty(vDetail.EXTERNAL_LOT))
            {
                var invInThe = invWithWholePlletOrHash.Where(p => p.EXTERNAL_LOT == vDetail.EXTERNAL_LOT).ToList();
                // If the named lot has no whole-pallet rows, an empty list is returned rather than
                // the input.
                if (invInThe != null && invInThe.Any())
                {
                    res = SortInv(invInThe, isDownFirst);
                }
            }
            else if (invWithWholePlletOrHash != null && invWithWholePlletOrHash.Any())
            {
                res = SortInv(invWithWholePlletOrHash, isDownFirst);
            }
            return res;
        }

        private List<vinventory> SortInv(List<vinventory> invList, bool isDownFirst = false)
        {
            var res = new List<vinventory>();
            // Each EXTERNAL_LOT group is finished before the next begins, so lot order always
            // outranks location rank in the output.
            foreach (var item in invList.OrderBy(p => p.EXTERNAL_LOT).GroupBy(g => g.EXTERNAL_LOT).Select(g => new { g.Key, Value = g.ToList() }))
            {
                var invs = item.Value;
                //生产日期升序排序、量少的优先分配、库位ID
                invs = invs.OrderBy(p => p.PRODUCE_DATE).ThenBy(t => t.INV_QTY).ThenBy(o => o.LOC).ToList();
                //库存按区域定制排序
                var locSortDic = LocIdSortDic(isDownFirst);
                // The ranking from LocIdSortDic is applied last, on top of the date, quantity and
                // LOC ordering above.
                invs = EnumerableExtensions.Sort(invs, "LOC", locSortDic).ToList();
                res.AddRange(invs);
            }
            return res;
        }

        private List<vinventory_std> SortInvStd(List<vinventory_std> invList, bool isDownFirst = false)
        {
            List<vinventory_std> outInvs = new List<vinventory_std>();
            foreach (var item in invList.OrderBy(p => p.EXTERNAL_LOT).GroupBy(g => g.EXTERNAL_LOT).ToDictionary(k => k.Key, v => v.ToList()))
            {
                var invs = item.Value;
                //生产日期升序排序、量少的优先分配、库位ID
                invs = invs.OrderBy(p => p.PRODUCE_DATE).ThenBy(t => t.INV_QTY).ThenBy(o => o.LOC).ToList();
                var zoneSortDic = ZoneIdSortDic(isDownFirst);
                invs = EnumerableExtensions.Sort(invs, "ZONE_ID", zoneSortDic).ToList();
                outInvs.AddRange(invs);
            }
            return outInvs;
        }

        private void CheckPalletPackQty(decimal packQty)
        {
            if (packQty <= 0)
            {
                throw new BusinessException(("定制分配规则,货主" + vDetail.OWNER_ID + "货品" + vDetail.SKU_ID + "未维护托包装数量，请检查!").R());
            }
        }

        private bool IsWholePalletInv(vinventory inv)
        {
            // Example: with a pallet of 40, INV_QTY 80 and AVAILABLE_QTY 80 counts as whole;
            // INV_QTY 60, or 80 with only 40 available, does not. palletPackQty is above zero at
            // this point because CheckPalletPackQty has already passed.
            return inv.INV_QTY == inv.AVAILABLE_QTY && inv.INV_QTY % palletPackQty == 0;
        }

        /// <summary>
        /// Ranks start at 1. With down {D1, D2} and up {U1}, down-first gives D1=1, D2=2, U1=3, and
        /// the default gives U1=1, D1=2, D2=3. A zone ID present in both lists makes Dictionary.Add
        /// throw.
        /// </summary>
        private Dictionary<string, int> ZoneIdSortDic(bool isDownFirst = false)
        {
            Dictionary<string, int> dic = new Dictionary<string, int>();
            int i = 1;
            if (isDownFirst)
            {
                foreach (var item in downZoneIdList)
                {
                    dic.Add(item, i++);
                }
            }
            foreach (var item in upZoneIdList)
            {
                dic.Add(item, i++);
            }
            if (!isDownFirst)
            {
                foreach (var item in downZoneIdList)
                {
                    dic.Add(item, i++);
                }
            }
            return dic;
        }

        /// <summary>
        /// The same ranking scheme as ZoneIdSortDic, keyed by LOC. The two LOC lists come from
        /// disjoint zone filters, so a LOC can repeat only if a zone is listed in both groups.
        /// </summary>
        private Dictionary<string, int> LocIdSortDic(bool isDownFirst = false)
        {
            Dictionary<string, int> dic = new Dictionary<string, int>();
            int i = 1;
            if (isDownFirst)
            {
                foreach (var item in downLocIds)
                {
                    dic.Add(item, i++);
                }
            }
            foreach (var item in upLocIds)
            {
                dic.Add(item, i++);
            }
            if (!isDownFirst)
            {
                foreach (var item in downLocIds)
                {
                    dic.Add(item, i++);
                }
            }
            return dic;
        }

        private bool IsSaleOrder(string orderType)
        {
            return saleOrderTypes.Contains(orderType);
        }

        private bool IsTransferOrder(string orderType)
        {
            return transferOrderTypes.Contains(orderType);
        }

        /// <summary>
        /// Both marker tests are plain substring checks on PRICODE_D_UDF1, which the caller has
        /// already checked for null or empty.
        /// </summary>
        private bool IsHashPallet(PrivateSysCodeQueryDTO customerGroup)
        {
            return customerGroup.PRICODE_D_UDF1.Contains("散码");
        }

        private bool IsWithPallet(PrivateSysCodeQueryDTO customerGroup)
        {
            return customerGroup.PRICODE_D_UDF1.Contains("带板");
        }

        private PrivateSysCodeQueryDTO GetPrivateSysCodeList(string codeType, string codeId)
        {
            // Queries active system codes matching both type and ID, at most 9999 rows sorted by
            // CodeID, and keeps the first one or null.
            var conditions = new SearchParameters
            {
                PageInfo = new PageInfo { CurrentPage = 1, PageSize = 9999, SortField = "CodeID" }
            };
            conditions.QueryModel.Items.Add(new ConditionItem { Field = "CodeType", Value = codeType, Method = QueryMethod.EqualTo });
            conditions.QueryModel.Items.Add(new ConditionItem { Field = "CodeID", Value = codeId, Method = QueryMethod.EqualTo });
            conditions.QueryModel.Items.Add(new ConditionItem { Field = "IS_ACTIVE", Value = "Y", Method = QueryMethod.EqualTo });
            var items = SCMConfigrationClinet.GetInstance().GetQueryPrivateSysCodeList(ref conditions);
            if (items == null)
            {
                return null;
            }
            else
            {
                return items.FirstOrDefault();
            }
        }
    }
}
