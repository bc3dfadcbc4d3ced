/*
 * Orders inventory for whole-LPN stock-up allocation. GenerateInvSumData groups inventory rows on
 * three levels: a grade key built from the grouping fields, a total-case key built from
 * lpnCountFields, and the row with its available quantity. CalcInvLpnCount turns each total-case
 * group into a count of whole LPNs, flooring its quantity over lpnPackQty. SortInvs walks the
 * first two grades and emits mapped rows for whole-LPN cases until lpnCount is used up, then adds
 * stock-up pieces from both grades and finally every leftover quantity. The sorting methods all
 * lower the shared fields lpnCount, waitStockQty and the nested group quantities, so the order of
 * calls changes the result.
 */
using Autofac;
using Autofac.Core.Resolving;
using MySqlConnector;
using Quantum;
using Quantum.Extend;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.ModelEx.CacheEx;
using Quantum.FrameWorkCore.ModelEx.MyBatisEx;
using SCM.Contract.ConvertValue.Base;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.AllocateService;
using SCM.WMS7.DTO.AllocateService.Ext;
using SCM.WMS7.DTO.Dictionary;
using SCM.WMS7.DTO.Display;
using SCM.WMS7.DTO.Dto;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Error;
using SCM.WMS7.DTO.Execl;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.DTO.RF;
using SCM.WMS7.DTO.Settlement;
using SCM.WMS7.DTO.ShippingOrderNotv2;
using SCM.WMS7.DTO.UomConversion;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.Settlement;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Attach;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Strategy.AllocateStrategy;
using SCM.WMS7.Service.HttpRequestInvoker;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.json;
using SCM.WMS7.Service.JsonModel;
using SCM.WMS7.Service.Mq;
using SCM.WMS7.Service.Rule;
using SCM.WMS7.Service.Settlement;
using SCM.WMS7.Service.TableLabelService;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.Telvovik
{
    /// <summary>
    /// 达能整箱囤货
    /// </summary>
    public class TelvovikWholeLpnStockupService : ICustomizedAllocateStrategy
    {
        /// <summary>
        /// ef上下文
        /// </summary>
        private CrudRepositoryBase crud;

        /// <summary>
        /// 货主信息
        /// </summary>
        private CacheOwnerInfo ownerInfo;

        /// <summary>
        /// lpn码的包装行
        /// </summary>
        private string skuPackId;

        /// <summary>
        /// 商品规格服务
        /// </summary>
        private ISkuPackService packService;

        /// <summary>
        /// 出库明细
        /// </summary>
        private shipping_order_detail detail;

        /// <summary>
        /// 商品信息
        /// </summary>
        private sku skuModel;

        /// <summary>
        /// 单托lpn码的规格
        /// </summary>
        private decimal lpnPackQty;

        /// <summary>
        /// 订单需要分配的整箱lpn的箱数量
        /// </summary>
        private decimal lpnCount;

        /// <summary>
        /// 库存中整箱lpn的箱数量列表，key 库存类型(整箱lpn的校验字段编码)，值是整箱lpn和箱数
        /// </summary>
        private Dictionary<string, Dictionary<string, decimal>> invLpnCount;

        /// <summary>
        /// lpn码编码字段
        /// </summary>
        private List<string> lpnGroupFields;

        /// <summary>
        /// lpn码总箱数字段
        /// </summary>
        private List<string> lpnCountFields;

        /// <summary>
        /// 整箱lpn总箱数下，不同批次属性（总箱数lpn码字段+批次码字段）分组的分配数据
        /// 一级：库存等级下的库存
        /// 二级：lpn码总箱数下的库存，外部批次件数不同需要做第三级数据分组
        /// 三级：批次码下的库存
        /// </summary>
        private Dictionary<string, Dictionary<string, Dictionary<vinventory, decimal>>> stockupGroupData;

        /// <summary>
        /// 等待囤货的数量
        /// </summary>
        private decimal waitStockQty;

        /// <summary>
        /// The whole-LPN stock-up allocation (SortInvs over GenerateInvSumData). Not shown in this tree: which inventory fields make
        /// the grade (lpnGroupFields) and the LPN total-case code (lpnCountFields), and which pack line is the LPN's (skuPackId).
        /// </summary>
        public List<vinventory> AllocateStrategyExcute(List<vinventory> dataList, string allocateStrategyId, SCM.WMS7.Service.Setting.AllocateRule.AllocateInvOptions options = null)
        {
            throw new NotSupportedException("TelvovikWholeLpnStockupService.AllocateStrategyExcute is not in this tree.");
        }

        /// <summary>
        /// 分配库存排序
        /// </summary>        
        private List<vinventory> SortInvs()
        {
            // Grades are taken in the dictionary's enumeration order; only positions 0 and 1 get
            // whole-LPN and stock-up handling.
            var userGrades = stockupGroupData.Keys.ToList();
            var sortedInvs = new List<vinventory>();
            // The flag ensures the leftovers are appended once, either on the early break inside
            // the loop or after the loop ends.
            var remainAdded = false;
            for (int i = 0; i < userGrades.Count; i++)
            {
                //1、只能分配前两类库存（剩余库存如果大于前2类库存，分配前2类库存下批次码生产日期最小的数据），（如果整箱lpn数量不为负数并且需要囤货的数量不为负数）           
                if (i >= 2 || waitStockQty <= decimal.Zero || lpnCount <= decimal.Zero)//如果是订单分配完了，就分配剩余部分，终止其他操作
                {
                    // Reached at the third grade, or as soon as waitStockQty or lpnCount is zero
                    // or below; for example, with three grades and lpnCount still 4 at i = 2, the
                    // third grade only contributes leftovers.
                    sortedInvs.AddRange(SortRemainLotInvs());
                    remainAdded = true;
                    break;
                }
                //2、根据库存等级依次分配
                var lpnInvCount = decimal.Zero;
                string invGrade = userGrades[i];
                // A grade missing from invLpnCount keeps lpnInvCount at 0, so it skips both the
                // whole-LPN step and the stock-up step below.
                if (invLpnCount.ContainsKey(userGrades[i]))//当前库存等级下整箱lpn总箱数
                {
                    // Adds up the whole-LPN counts across the grade's total-case groups; groups
                    // holding 2 and 3 give 5.
                    lpnInvCount = invLpnCount[invGrade].Sum(p => p.Value);
                }

                //可用库存大于0
                if (lpnInvCount > decimal.Zero)
                {
                    //2.1获取当前库存等级下总箱数lpn字段数据
                    var lpnAllocateData = stockupGroupData[userGrades[i]];

                    //2.2根据库存等级下整箱的总箱数和订单需要分配的箱数取小（可以取得总lpn中两者箱数最小的，分配时可以分配更少的整箱）
                    var allocateCount = Math.Min(lpnInvCount, lpnCount);

                    //可用库存大于0继续分配
                    if (allocateCount > decimal.Zero)//如果两个件数都大于0
                    {
                        //关注：lpn码字段分组统计了最小批次码的字段
                        //最小批次码字段：保障前两类库存顺序时，生产日期最小
                        //如果分配时整箱lpn码字段分组后没有分配完全，继续分配生产日期大的批次库存
                        foreach (var item in invLpnCount[invGrade])
                        {
                            //三级：如果是第一级排序，库存有边角料，合格和不合格件数小于整箱lpn的件数，校验字段更大
                            if (item.Value <= decimal.Zero)
                            {
                                // A group whose quantity is below one full LPN has a count of 0
                                // and gives no whole cases.
                                continue;
                            }
                            //总箱件数lpn数据非分组
                            if (!lpnAllocateData.ContainsKey(item.Key))
                            {
                                // Only groups present in this grade's stock-up data can supply
                                // rows.
                                continue;
                            }

                            // Takes at most the cases still needed from this group; with
                            // allocateCount 3 and a group of 5, 3 cases are taken, and with
                            // lpnPackQty 12 that is 36 pieces.
                            var groupAllocateQty = Math.Min(allocateCount, item.Value);
                            //分配箱数不为正表示总箱数-该lpn码下的箱数分配重新整箱整件分配后数量不足
                            var qty = groupAllocateQty * lpnPackQty;
                            //关注：默认先匹配最小批次码的整箱数量的lpn码下批次数据
                            //以及生产日期排序（lpn码总箱数和数量批次），如果没有满足需要更大的批次码数据满足数量
                            //用于更高的校验级别匹配优先级，[lpn码总箱数]相同的，[生产日期]大优先级低
                            sortedInvs.AddRange(SortLotInvs(lpnAllocateData[item.Key], qty));
                            // Both counters are lowered with CommonMethod.GetDecReduce by the
                            // cases just taken, so the next group and the next grade only see what
                            // is still needed.
                            lpnCount = CommonMethod.GetDecReduce(lpnCount, groupAllocateQty);
                            allocateCount = CommonMethod.GetDecReduce(allocateCount, groupAllocateQty);
                            //订单最终分配的箱数
                            if (allocateCount <= decimal.Zero)
                            {
                                // This grade's share is filled; the remaining groups of the grade
                                // are left for the leftover step.
                                break;
                            }
                        }
                    }

                    //关注：分配批次码下件数数据（可以囤货的数量）
                    //囤货的数量(可用箱数*lpn包装的规格),按照批次码下整箱lpn的
                    if (waitStockQty > decimal.Zero && i == 1)
                    {
                        // Runs only while on the second grade and only if that grade had whole
                        // LPNs. It draws stock-up pieces from the first and second grades after
                        // their whole-LPN picks. waitStockQty is read again for each call, so if
                        // it is 50 and the first grade gives 30, the second call asks for 20.
                        for (int j = 0; j <= 1; j++)
                        {
                            // userGrades[1] exists here because this block only runs when i is 1.
                            var lotStocks = stockupGroupData[userGrades[j]];
                            sortedInvs.AddRange(SortLotInvsLot(lotStocks, waitStockQty));
                        }
                    }
                }
            }
            //订单库存不够分配，整箱都分配掉了，只不过都是分配的同总箱数分组数据，如果总箱数不同，就只会分配前两组数据，剩余部分批次码下的库存
            //然后单独把余下的部分分配出来
            if (!remainAdded)
            {
                // Reached when the loop finishes without a break, for example with one or two
                // grades while lpnCount and waitStockQty are still positive.
                sortedInvs.AddRange(SortRemainLotInvs());
            }
            return sortedInvs;
        }

        /// <summary>
        /// 将剩下的分配数量按原始批次分配掉（就是不是lpn码数量（不是整箱）的余数数据，边角料分配掉）
        /// </summary>
        /// <returns></returns>
        private List<vinventory> SortRemainLotInvs()
        {
            // Flattens every grade and group and returns the stored row objects themselves with
            // AVAILABLE_QTY overwritten by their leftover; a row of 100 with 36 taken is returned
            // as 64, and rows reduced to zero are dropped.
            return stockupGroupData.SelectMany(p => p.Value).SelectMany(n => n.Value).Where(p => p.Value > decimal.Zero).Select(n =>
            {
                n.Key.AVAILABLE_QTY = n.Value;
                return n.Key;
            }).ToList();
        }

        /// <summary>
        /// 根据批次码统计囤货件数来分配
        /// </summary>
        /// <param name="lotInvsList"></param>
        /// <param name="invQty"></param>
        /// <returns></returns>
        private List<vinventory> SortLotInvsLot(Dictionary<string, Dictionary<vinventory, decimal>> lotInvsList, decimal invQty)
        {
            // An empty or null grade gives no rows and leaves waitStockQty unchanged.
            if (lotInvsList == null || !lotInvsList.Any())
            {
                return new List<vinventory>();
            }
            var sortedInvs = new List<vinventory>();
            //库存类型
            foreach (var data in lotInvsList)
            {
                var lotkeyInvs = data.Value;
                foreach (var item in lotkeyInvs.Keys.ToList())
                {
                    // Each row gives the smaller of the pieces still requested and its own
                    // leftover.
                    var qty = Math.Min(invQty, lotkeyInvs[item]);
                    if (qty <= decimal.Zero)
                    {
                        continue;
                    }
                    // The row is mapped through VInventoryQueryDTO and back, and the result
                    // receives the allocated quantity, while item stays the dictionary key and its
                    // leftover is tracked in the dictionary value.
                    var newInv = WmsAutoMapper.Mapper.Map<DTO.Query.VInventoryQueryDTO, vinventory>(WmsAutoMapper.Mapper.Map<VInventoryQueryDTO>(item));
                    newInv.AVAILABLE_QTY = qty;
                    sortedInvs.Add(newInv);
                    // The row's leftover, the shared waitStockQty and the local request all fall
                    // by the same amount, so the caller sees waitStockQty lowered after the call.
                    lotkeyInvs[item] = CommonMethod.GetDecReduce(lotkeyInvs[item], qty);
                    waitStockQty = CommonMethod.GetDecReduce(waitStockQty, qty);//待囤的件数
                    invQty = CommonMethod.GetDecReduce(invQty, qty);//所有lpn总箱数的待囤的件数
                    if (invQty <= decimal.Zero)
                    {
                        break;
                    }
                }
                // Once the request is met, the outer loop over total-case groups stops as well.
                if (invQty <= decimal.Zero)
                {
                    break;
                }
            }
            return sortedInvs;
        }

        /// <summary>
        /// 批次码最后的原始数据，分配掉边角料最后（边数也是按原始批次排序）
        /// </summary>
        /// <param name="lotInvs"></param>
        /// <returns></returns>
        private List<vinventory> SortLotInvs(Dictionary<vinventory, decimal> lotInvs)
        {
            if (lotInvs == null || !lotInvs.Any())
            {
                return new List<vinventory>();
            }
            var sortedInvs = new List<vinventory>();
            foreach (var item in lotInvs)
            {
                // Keys are returned in dictionary order with their AVAILABLE_QTY untouched; the
                // dictionary values play no part.
                sortedInvs.Add(item.Key);
            }
            return sortedInvs;
        }

        /// <summary>
        /// 服务型入仓货物：按地址顺序分配库存
        ///1+2+3+5同商品库存组排序：按地址顺序
        ///按地址频次排序
        /// </summary>
        /// <param name="invs">待排序的库存数组</param>
        /// <returns>正序&amp;按地址频次排序的库存数组 </returns>
        private List<vinventory> Sort(List<vinventory> invs)
        {
            // A null or empty list is returned as it is, so a null input stays null.
            if (invs == null || !invs.Any())
            {
                return invs;
            }

            //取uniq(LOC)
            var locIds = invs.Select(p => p.LOC).Distinct();

            // Reads the location rows for the inventory's LOC values from the database, ordered by
            // ZONE_ID and then LOC, and keeps the distinct LOC codes.
            var allInvLocs = crud.GetQueryableByQuery<location>(p => locIds.Contains(p.LOC))
                .OrderBy(s => s.ZONE_ID)
                .ThenBy(t => t.LOC)
                .Select(o => o.LOC).Distinct().ToList();

            var allInvLocsDic = new Dictionary<string, int>();
            var i = 1;
            foreach (var item in allInvLocs)
            {
                // Ranks start at 1 in the order the query returned; these ranks are handed to the
                // Sort extension keyed on LOC.
                allInvLocsDic.Add(item, i++);
            }
            //按地址从小到大的顺序
            return invs.Sort("LOC", allInvLocsDic).ToList();
        }

        /// <summary>
        /// 根据批次码统计囤货件数来分配
        /// </summary>
        /// <param name="lotInvs"></param>
        /// <param name="invQty"></param>
        /// <returns></returns>
        private List<vinventory> SortLotInvs(Dictionary<vinventory, decimal> lotInvs, decimal invQty)
        {
            // Nothing is requested from an empty or null group, so no counters change.
            if (lotInvs == null || !lotInvs.Any())
            {
                return new List<vinventory>();
            }
            var sortedInvs = new List<vinventory>();
            foreach (var item in lotInvs.Keys.ToList())
            {
                // Takes the smaller of the remaining pieces and the row's leftover; with 36
                // requested and rows of 20 and 30, the rows give 20 and 16.
                var qty = Math.Min(invQty, lotInvs[item]);
                if (qty <= decimal.Zero)
                {
                    continue;
                }
                // As in SortLotInvsLot, the mapped result carries the allocated quantity while
                // item remains the key.
                var newInv = WmsAutoMapper.Mapper.Map<DTO.Query.VInventoryQueryDTO, vinventory>(WmsAutoMapper.Mapper.Map<VInventoryQueryDTO>(item));
                newInv.AVAILABLE_QTY = qty;
                sortedInvs.Add(newInv);
                // Lowering waitStockQty here means whole-LPN allocation also counts against the
                // stock-up quantity.
                lotInvs[item] = CommonMethod.GetDecReduce(lotInvs[item], qty);
                waitStockQty = CommonMethod.GetDecReduce(waitStockQty, qty);//待囤的件数
                invQty = CommonMethod.GetDecReduce(invQty, qty);//所有lpn总箱数的待囤的件数
                if (invQty <= decimal.Zero)
                {
                    break;
                }
            }
            return sortedInvs;
        }

        /// <summary>
        /// 计算库存中整箱组合数量和对应的lpn码
        /// </summary>
        private void CalcInvLpnCount()
        {
            // Visits every grade and each of its total-case groups.
            foreach (var outer in stockupGroupData)
            {
                foreach (var total in outer.Value)
                {
                    //总箱数
                    var count = Math.Floor(total.Value.Sum(p => p.Value) / lpnPackQty);
                    // The count is the floor of the group's pieces over lpnPackQty; 30 and 20
                    // pieces with a pack of 12 give floor(50 / 12) = 4, and a lpnPackQty of 0
                    // makes the division throw DivideByZeroException.
                    if (invLpnCount.ContainsKey(outer.Key))
                    {
                        var inner = invLpnCount[outer.Key];
                        if (!inner.ContainsKey(total.Key))
                        {
                            inner.Add(total.Key, count);
                        }
                        else
                        {
                            // An existing entry is added to rather than replaced, so running this
                            // again on the same data doubles the counts.
                            inner[total.Key] = inner[total.Key] + count;
                        }
                    }
                    else
                    {
                        // The first group seen for a grade creates that grade's entry.
                        invLpnCount.Add(outer.Key, new Dictionary<string, decimal>() { { total.Key, count } });
                    }
                }
            }
        }

        /// <summary>
        /// 根据分组字段，批次码字段，lpn码字段对库存进行数据整理
        /// </summary>
        /// <param name="invs">可用库存</param>
        /// <param name="lpnGroupFields">lpn码编码字段</param>
        /// <returns>库存库存等级-库存lpn码编码-数量数据</returns>
        private Dictionary<string, Dictionary<string, Dictionary<vinventory, decimal>>> GenerateInvSumData(List<vinventory> invs, string[] lpnGroupFields)
        {
            var data = new Dictionary<string, Dictionary<string, Dictionary<vinventory, decimal>>>();

            foreach (var model in invs)
            {
                // The grade key comes from the lpnGroupFields parameter, while the group key below
                // uses the lpnCountFields field.
                var key = CommonMethod.GenerateUniqueKey(model, lpnGroupFields);
                //总箱数lpn,外部批次件数（include[lpn码总箱数（包括编码）,grade，批次码天]）
                //同品的总箱数数量，生产日期越小放在越前面，同一个总箱数lpn外部批次件数，相同，跨批次码生产日期有先后，存的时候是先进后出，key数据应是倒序
                var groupKey = CommonMethod.GenerateUniqueKey(model, lpnCountFields.ToArray());
                // Covers four cases: new grade, new group in a known grade, new row in a known
                // group, or a repeated row.
                if (!data.ContainsKey(key))
                {
                    var newInv = new Dictionary<string, Dictionary<vinventory, decimal>>();
                    newInv.Add(groupKey, new Dictionary<vinventory, decimal>() { { model, (decimal)model.AVAILABLE_QTY } });
                    data.Add(key, newInv);
                }
                else if (!data[key].ContainsKey(groupKey))
                {
                    data[key].Add(groupKey, new Dictionary<vinventory, decimal>() { { model, (decimal)model.AVAILABLE_QTY } });
                }
                else if (!data[key][groupKey].ContainsKey(model))
                {
                    data[key][groupKey].Add(model, (decimal)model.AVAILABLE_QTY);
                }
                else
                {
                    // A row met again adds its quantity to the stored one, so two entries of 10
                    // become 20.
                    data[key][groupKey][model] += (decimal)model.AVAILABLE_QTY;
                }
            }
            return data;
        }
    }
}
