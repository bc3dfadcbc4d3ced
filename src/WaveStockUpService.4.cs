/*
 * Creates shipping stock-up detail rows for pick-then-sow waves, working owner by owner over the
 * wave's per-customer, per-SKU demand lines. For each owner it checks the owner's stock-up rule,
 * loads the open shipping detail rows and the available inventory, and trims that inventory to the
 * total demand per SKU. Inventory is then handed out in three passes: exact whole-order matches,
 * matching by quantity, and largest remaining demand first. Each pass builds stock-up details
 * through CreatStockDetail, saves each batch to the data context with a commit, and adds them to
 * the returned list.
 */
using Autofac;
using Quantum.Applications;
using Quantum.FrameWork.Repository;
using Quantum.FrameWork.WebUI;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Logging;
using Quantum.FrameWorkCore.Miscellaneous;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Repository;
using SCM.WMS7.Service.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// WaveStockupService
    /// 波次备货表(WaveStockup)服务
    /// </summary>
    public partial class WaveStockupService : BaseService, IWaveStockupService
    {
        /// <summary>
        /// 拣选后播种方式播种到LPN
        /// </summary>
        /// <param name="wavetemp"></param>
        /// <param name="orderids"></param>
        /// <param name="waveOrderStockupDetailDto"></param>
        /// <returns></returns>
        public List<shipping_stockup_detail> SavePickThenSowStockupDetail2Lpn(wave_template wavetemp, List<string> orderids, List<WaveOrderStockupDetail> waveOrderStockupDetailDto)
        {
            // Collects every stock-up detail saved across all owners and all three passes; this is
            // what the method returns.
            List<shipping_stockup_detail> stockupList = new List<shipping_stockup_detail>();
            // Property metadata of shipping_stockup_detail is read once here and passed to every
            // CreatStockDetail call.
            PropertyInfo[] pisr = typeof(shipping_stockup_detail).GetProperties();//反射信息
            // Shared by every CreatStockDetail call for every owner; it is never saved or returned
            // by this method.
            List<shipping_stockup_detail> detailList = new List<shipping_stockup_detail>();

            //多货主 属主备货规则/备货属性子规则(比如是否按批次备货)/播种原则都是一样的
            foreach (var g in waveOrderStockupDetailDto.GroupBy(q => q.OWNER_ID))
            {
                string _ownerId = g.Key;
                // Re-filters the whole input by owner instead of using the group, which gives the
                // same items; the query stays lazy until it is materialized with ToList after the
                // first pass.
                var curDetail = waveOrderStockupDetailDto.Where(s => s.OWNER_ID == _ownerId);
                var owntity = _repo.GetByID<owner>(_ownerId);
                string re = owntity.STOCKUP_RULE_ID;
                // An owner whose stock-up rule is not in the cache stops the whole call with a
                // BusinessException, even if earlier owners already committed details.
                if (CacheMethod.GetStockupRule(re, _unity) == null)
                {
                    throw new BusinessException(C.R("Outbound_000527"));
                }
                // The rule's detail lines feed PickThenSowStockupInv in every pass below.
                var sturle = CacheMethod.GetStockupRuleDetailList(re, _unity);
                // Only rule lines flagged exactly "Y" count as lot attributes that must match
                // between order and inventory.
                var wht = sturle.Where(w => !string.IsNullOrWhiteSpace(w.IS_STOCKUP_LOTATTR) && w.IS_STOCKUP_LOTATTR == "Y").ToList();

                List<string> _custIds = curDetail.Select(s => s.CUSTOMER_ID).Distinct().ToList();
                List<string> _skuIds = curDetail.Select(s => s.SKU_ID).Distinct().ToList();

                // Loads the view rows for the wave's orders restricted to this owner's customers
                // and SKUs, largest ORIGINAL_QTY first; later steps re-sort subsets as they need.
                var oList = _repo.GetByQuery<v_shipping_detail_list>(q => orderids.Contains(q.SHIPPING_ORDER_ID)
                  && _custIds.Contains(q.CUSTOMER_ID) && q.OWNER_ID == _ownerId && _skuIds.Contains(q.SKU_ID), true, false).OrderByDescending(s => s.ORIGINAL_QTY).ToList();
                if (oList != null && oList.Count >= 1)
                {
                    var cl = new List<string>();
                    // With no "Y" rule lines, cl stays empty and no lot attribute fields constrain
                    // the inventory search or the grouping.
                    if (wht != null && wht.Count > 0)
                        cl = wht.Select(s => s.FIELD_ID).ToList();

                    // The inventory filter is derived from the order rows and the lot attribute
                    // fields, so only stock matching what the orders ask for is fetched.
                    var invwhere = RenInventoryWhere(oList, cl);
                    // Uses the owner's rotation rule and the wave template to fetch stock for this
                    // owner's SKUs; the "N" flag is passed through as given.
                    var invList = GetvinventoryStock(_ownerId, _skuIds, owntity.ROTATION_RULE_ID, wavetemp, "N", invwhere);
                    if (invList != null && invList.Count >= 1)
                    {
                        //先获取这个属主下所有的sku的总分配数量
                        var allskuqty = curDetail.GroupBy(m => m.SKU_ID).Select(k => new
                        {
                            SKU_ID = k.Key,
                            DISTRIBUTE_QTY = k.Sum(l => l.DISTRIBUTE_QTY)
                        });
                        List<vinventory> tskuinvlist = new List<vinventory>();
                        // For each SKU, keeps inventory rows in the order returned until their
                        // available total covers that SKU's summed DISTRIBUTE_QTY, and trims the
                        // last kept row by the excess. Example: demand 10 with rows of 6 and 8
                        // keeps both, totals 14, and cuts the second row to 4. If stock falls
                        // short, every row is kept untrimmed.
                        foreach (var st in allskuqty)
                        {
                            var skuinv = invList.Where(s => s.SKU_ID == st.SKU_ID).ToList();
                            if (skuinv != null && skuinv.Count > 0)
                            {
                                decimal? tskuinv = 0;
                                foreach (var s in skuinv)
                                {
                                    tskuinvlist.Add(s);
                                    tskuinv += s.AVAILABLE_QTY;
                                    if (tskuinv >= st.DISTRIBUTE_QTY)
                                    {
                                        if (tskuinv > st.DISTRIBUTE_QTY)
                                        {
                                            //还存在部分库存
                                            //获取差额
                                            var _cjQty = tskuinv - st.DISTRIBUTE_QTY;
                                            // This changes AVAILABLE_QTY on the inventory object
                                            // itself, so every later pass sees the trimmed amount.
                                            s.AVAILABLE_QTY = s.AVAILABLE_QTY - _cjQty;
                                        }
                                        // Rows after the one that covers demand are never added to
                                        // tskuinvlist, so no pass can use them.
                                        break;
                                    }
                                }
                            }
                        }
                        // First pass: each demand line only takes an inventory group whose
                        // quantity equals the full open quantity of one of its orders.
                        foreach (var item in curDetail)
                        {
                            List<shipping_stockup_detail> billstockuplist = new List<shipping_stockup_detail>();
                            // Open quantity is ORDER_QTY minus allocated, picked, shipped and
                            // already stocked-up quantities; only rows with some left are
                            // considered.
                            var orderdtlist = oList.Where(s => s.SKU_ID == item.SKU_ID && s.CUSTOMER_ID == item.CUSTOMER_ID && s.ORDER_QTY - s.ALLOCATED_QTY - s.PICKED_QTY - s.SHIPPED_QTY - s.STOCKUP_QTY > 0).OrderBy(s => s.ORDER_QTY).ToList();
                            if (orderdtlist != null && orderdtlist.Count >= 1)
                            {
                                var skuinv = tskuinvlist.Where(s => s.SKU_ID == item.SKU_ID).ToList();
                                // Builds the candidate stock-up details for this owner, SKU and
                                // customer's open rows, which PickThenSowStockupInv matches
                                // against the trimmed inventory.
                                var billstockuplist2 = SerStockuoDetail(new List<string>() { _ownerId }, new List<string>() { item.SKU_ID }, null, orderdtlist, cl);

                                IEnumerable<PropertyInfo> pi = null;
                                Dictionary<string, Dictionary<vinventory, decimal>> dyzxDictionary = new Dictionary<string, Dictionary<vinventory, decimal>>();
                                // Returns, through out parameters, the property set used for
                                // matching and a dictionary whose values map inventory to the
                                // quantity available to that key.
                                PickThenSowStockupInv(sturle, skuinv, billstockuplist2, out pi, out dyzxDictionary);
                                if (dyzxDictionary != null && dyzxDictionary.Count >= 1)
                                {
                                    foreach (var vdic in dyzxDictionary)
                                    {
                                        // The demand line is passed to CreatStockDetail; once its
                                        // DISTRIBUTE_QTY reaches zero, no more inventory groups
                                        // are tried for it.
                                        if (item.DISTRIBUTE_QTY <= 0)
                                        {
                                            break;
                                        }
                                        // Only the first inventory entry of each group is used;
                                        // its quantity decides the match.
                                        var fstkeyvalue = vdic.Value.FirstOrDefault();
                                        var inventory = fstkeyvalue.Key;//库存
                                        var _invkeyQty = vdic.Value[inventory];
                                        if (_invkeyQty <= 0) continue;//如果库存中没有数量则直接下一个
                                        // Recomputed for every inventory group from orderdtlist,
                                        // summing open quantity per order, smallest first.
                                        var orderdlist = orderdtlist.GroupBy(m => m.SHIPPING_ORDER_ID).Select(k => new
                                        {
                                            SHIPPING_ORDER_ID = k.Key,
                                            DSQTY = k.Sum(s => s.ORDER_QTY - s.ALLOCATED_QTY - s.PICKED_QTY - s.SHIPPED_QTY - s.STOCKUP_QTY)
                                        }).OrderBy(m => m.DSQTY).ToList();
                                        List<v_shipping_detail_list> ordertypelist = new List<v_shipping_detail_list>();

                                        // Needs an exact match. Example: an inventory group of 5
                                        // pairs only with an order whose open lines total 5;
                                        // orders of 3 or 7 are skipped here and left for the later
                                        // passes.
                                        var osfqty = orderdlist.Where(s => s.DSQTY == _invkeyQty).ToList();
                                        if (osfqty != null && osfqty.Count > 0)
                                        {
                                            var _oid = osfqty.Select(q => q.SHIPPING_ORDER_ID).FirstOrDefault();
                                            //存在这样的值
                                            ordertypelist = orderdtlist.Where(s => s.SHIPPING_ORDER_ID == _oid).ToList();

                                            // Among orders with an equal total, the first in
                                            // ascending order is used, and all its rows for this
                                            // SKU and customer go to CreatStockDetail.
                                            _invkeyQty = CreatStockDetail(wavetemp, pisr, detailList, billstockuplist, item, pi, vdic, _invkeyQty, ordertypelist);
                                        }
                                    }
                                    // Details are saved and committed per demand line, so a
                                    // failure in a later line leaves earlier commits in place.
                                    if (billstockuplist.Count > 0)
                                    {
                                        _unitofWork.DataContext.shipping_stockup_detail.AddRange(billstockuplist);
                                        _unitofWork.Commit(true);
                                    }
                                    // Sits inside the dictionary check, so it only runs when
                                    // inventory groups were built.
                                    stockupList.AddRange(billstockuplist);
                                }
                            }
                        }
                        //处理那些，备货数量大于0的情况
                        curDetail = curDetail.Where(s => s.DISTRIBUTE_QTY > 0).ToList();

                        #region 大包备货，第一种方式：按数量进行匹配备货
                        // Second pass, run per SKU over demand lines still above zero: each
                        // inventory group, smallest first, goes to the demand line chosen by
                        // MatchingSortStockUp for that quantity.
                        foreach (var skuid in _skuIds)
                        {
                            List<shipping_stockup_detail> billstockuplistsjsl = new List<shipping_stockup_detail>();
                            var skuinvsjsl = tskuinvlist.Where(s => s.SKU_ID == skuid).ToList();
                            // Unlike the first pass, open rows of every customer for the SKU feed
                            // the candidate details.
                            var orderdtlistsjsl = oList.Where(s => s.SKU_ID == skuid && s.ORDER_QTY - s.ALLOCATED_QTY - s.PICKED_QTY - s.SHIPPED_QTY - s.STOCKUP_QTY > 0).OrderBy(s => s.ORDER_QTY).ToList();
                            var billstockuplist2sjsl = SerStockuoDetail(new List<string>() { _ownerId }, new List<string>() { skuid }, null, orderdtlistsjsl, cl);
                            IEnumerable<PropertyInfo> pisjsl = null;
                            Dictionary<string, Dictionary<vinventory, decimal>> dyzxDictionarysjsl = new Dictionary<string, Dictionary<vinventory, decimal>>();
                            PickThenSowStockupInv(sturle, skuinvsjsl, billstockuplist2sjsl, out pisjsl, out dyzxDictionarysjsl);
                            // The loop that follows skips groups whose first entry is zero and
                            // visits the rest in ascending quantity.
                            if (dyzxDictionarysjsl != null && dyzxDictionarysjsl.Count >= 1)
                            {
                                //匹配
                                foreach (var vdic in dyzxDictionarysjsl.Where(s => s.Value[s.Value.FirstOrDefault().Key] > 0).OrderBy(q => q.Value[q.Value.FirstOrDefault().Key]))
                                {
                                    var fstkeyvalue = vdic.Value.FirstOrDefault();
                                    var inventory = fstkeyvalue.Key;
                                    var _invkeyQty = vdic.Value[inventory];
                                    if (_invkeyQty <= 0) continue;//如果库存中没有数量则直接下一个

                                    //ID=WAVE_STOCKUP_INST_06
                                    //拿不同订单匹配
                                    var _skuWaveOrder = curDetail.Where(s => s.SKU_ID == skuid && s.DISTRIBUTE_QTY > 0).ToList();
                                    // Candidates are rebuilt for each inventory group from
                                    // curDetail, so lines emptied by earlier matches drop out;
                                    // only the first returned match is used.
                                    var item = MatchingSortStockUp<WaveOrderStockupDetail>(_skuWaveOrder.Select(s => new MatchingEntity<WaveOrderStockupDetail>(s, s.DISTRIBUTE_QTY.Value)).ToList(), _invkeyQty).FirstOrDefault();
                                    if (item != null)
                                    {
                                        // All of the customer's rows for this SKU are passed,
                                        // smallest ORIGINAL_QTY first, with no open-quantity
                                        // filter here.
                                        var orderlist = oList.Where(q => q.CUSTOMER_ID == item.CUSTOMER_ID && q.SKU_ID == item.SKU_ID).OrderBy(s => s.ORIGINAL_QTY).ToList();
                                        if (orderlist != null && orderlist.Count >= 1)
                                        {
                                            _invkeyQty = CreatStockDetail(wavetemp, pisr, detailList, billstockuplistsjsl, item, pisjsl, vdic, _invkeyQty, orderlist);
                                            //修改wave_order_stockup_detail 的值
                                            foreach (var z in _skuWaveOrder)
                                            {
                                                // Copies the matched line's quantities onto the
                                                // first entry with the same customer and SKU, so
                                                // later groups in this pass see the reduced
                                                // DISTRIBUTE_QTY.
                                                if (z.CUSTOMER_ID == item.CUSTOMER_ID && z.SKU_ID == item.SKU_ID)
                                                {
                                                    z.DISTRIBUTED_QTY = item.DISTRIBUTED_QTY;
                                                    z.DISTRIBUTE_QTY = item.DISTRIBUTE_QTY;
                                                    z.STOCKUP_QTY = item.STOCKUP_QTY;
                                                    z.ORIGINAL_QTY = item.ORIGINAL_QTY;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                                // Saved and committed once per SKU for this pass.
                                if (billstockuplistsjsl.Count > 0)
                                {
                                    _unitofWork.DataContext.shipping_stockup_detail.AddRange(billstockuplistsjsl);
                                    _unitofWork.Commit(true);
                                }
                                stockupList.AddRange(billstockuplistsjsl);
                            }
                        }
                        #endregion

                        #region 大包备货，第二种方式：按订单量最大的优先备货
                        // Third pass gives whatever trimmed inventory remains to the largest
                        // outstanding demand lines first.
                        foreach (var skuid in _skuIds)
                        {

                            // Re-filtered and re-sorted for every SKU, so lines finished by the
                            // previous SKU drop out, and the largest DISTRIBUTE_QTY comes first.
                            curDetail = curDetail.Where(s => s.DISTRIBUTE_QTY > 0).OrderByDescending(d => d.DISTRIBUTE_QTY).ToList();
                            List<shipping_stockup_detail> billstockuplistsjsl = new List<shipping_stockup_detail>();
                            var skuinvsjsl = tskuinvlist.Where(s => s.SKU_ID == skuid).ToList();
                            // The dictionary is built again from the same trimmed inventory list
                            // used by the earlier passes.
                            var orderdtlistsjsl = oList.Where(s => s.SKU_ID == skuid && s.ORDER_QTY - s.ALLOCATED_QTY - s.PICKED_QTY - s.SHIPPED_QTY - s.STOCKUP_QTY > 0).OrderBy(s => s.ORDER_QTY).ToList();
                            var billstockuplist2sjsl = SerStockuoDetail(new List<string>() { _ownerId }, new List<string>() { skuid }, null, orderdtlistsjsl, cl);
                            IEnumerable<PropertyInfo> pisjsl = null;
                            Dictionary<string, Dictionary<vinventory, decimal>> dyzxDictionarysjsl = new Dictionary<string, Dictionary<vinventory, decimal>>();
                            PickThenSowStockupInv(sturle, skuinvsjsl, billstockuplist2sjsl, out pisjsl, out dyzxDictionarysjsl);
                            if (dyzxDictionarysjsl != null && dyzxDictionarysjsl.Count >= 1)
                            {
                                //匹配
                                foreach (var vdic in dyzxDictionarysjsl.Where(s => s.Value[s.Value.FirstOrDefault().Key] > 0).OrderByDescending(q => q.Value[q.Value.FirstOrDefault().Key]))
                                {
                                    var fstkeyvalue = vdic.Value.FirstOrDefault();
                                    var inventory = fstkeyvalue.Key;
                                    var _invkeyQty = vdic.Value[inventory];
                                    if (_invkeyQty <= 0) continue;//如果库存中没有数量则直接下一个

                                    //ID=WAVE_STOCKUP_INST_06
                                    //拿不同订单匹配
                                    foreach (var item in curDetail.Where(s => s.SKU_ID == skuid && s.DISTRIBUTE_QTY > 0).ToList())
                                    {
                                        // The list is a snapshot, so a line emptied earlier in
                                        // this loop can still appear and is skipped here.
                                        if (item.DISTRIBUTE_QTY <= 0)
                                        {
                                            continue;
                                        }
                                        // Orders with the most open quantity are filled first.
                                        var orderlist = oList.Where(s => s.SKU_ID == item.SKU_ID && s.CUSTOMER_ID == item.CUSTOMER_ID && s.ORDER_QTY - s.ALLOCATED_QTY - s.PICKED_QTY - s.SHIPPED_QTY - s.STOCKUP_QTY > 0).OrderByDescending(s => s.ORDER_QTY - s.ALLOCATED_QTY - s.PICKED_QTY - s.SHIPPED_QTY - s.STOCKUP_QTY).ToList();
                                        if (orderlist != null && orderlist.Count >= 1)
                                        {
                                            // CreatStockDetail returns the inventory quantity
                                            // still left in this group, which carries into the
                                            // next demand line.
                                            _invkeyQty = CreatStockDetail(wavetemp, pisr, detailList, billstockuplistsjsl, item, pisjsl, vdic, _invkeyQty, orderlist);
                                            // When the group is used up, the loop moves on to the
                                            // next inventory group, largest first.
                                            if (_invkeyQty <= 0)
                                            {
                                                break;
                                            }
                                        }
                                    }
                                }
                                // Saved and committed once per SKU for this pass, as in the second
                                // pass.
                                if (billstockuplistsjsl.Count > 0)
                                {
                                    _unitofWork.DataContext.shipping_stockup_detail.AddRange(billstockuplistsjsl);
                                    _unitofWork.Commit(true);
                                }
                                stockupList.AddRange(billstockuplistsjsl);
                            }

                        }
                        #endregion
                    }
                }
            }

            // Owners without order rows or inventory add nothing, so an empty list means no stock
            // was matched.
            return stockupList;
        }
    }
}
