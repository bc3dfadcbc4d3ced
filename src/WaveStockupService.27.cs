/*
 * Turns available inventory and order lines into stock-up detail rows for wave stock-up.
 * PickThenSowStockupInv groups inventory rows into pools keyed by the tracked attribute values and
 * deducts quantity already reserved by existing stock-up rows. Its dictionary has the shape
 * CreatStockDetail takes, and CreatStockDetail spends one pool across order lines to build
 * shipping_stockup_detail rows, numbering them through GetStockuoLineId. MatchingSortStockUp picks
 * the candidate whose quantity is closest to a target without going below it. SerStockuoDetail
 * loads outstanding stock-up rows and takes off what has already gone to picking.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Autofac;
using Panda.DynamicWebApi.Attributes;
using Quantum;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Repository;
using SCM.Contract.ConvertValue;
using SCM.Contract.WebApi;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO.Order;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Log;
using System.Transactions;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.Data;
using SCM.WMS7.DTO.Resources.User;
using SCM.WMS7.Service.User;

namespace SCM.WMS7.Service
{
    public partial class WaveStockupService : BaseService, IWaveStockupService
    {
        /// <summary>
        /// 优先查找刚好满足的库存，没有就往上寻找
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="args"></param>
        /// <param name="argsum"></param>
        /// <returns></returns>
        private static List<T> MatchingSortStockUp<T>(List<MatchingEntity<T>> args, decimal argsum)
        {
            // Candidates below argsum are dropped first, so a smaller quantity is never picked;
            // when none are left the method returns an empty list.
            args = args.Where(w => w.QTY >= argsum).ToList();
            List<MatchingEntity<T>> outquery = new List<MatchingEntity<T>>();
            if (args != null && args.Count > 0)
            {
                outquery.Add(args[0]);
                foreach (var item in args)
                {
                    // Keeps the candidate nearest to argsum from above, and on a tie the later one
                    // wins because the test is >=. Example: argsum 5 with QTY 8, 6, 6 (distinct
                    // GUIDs) gives 8, then the first 6 (distance 1 < 3), then the second 6 (1 >=
                    // 1).
                    if (outquery[0].GUID != item.GUID && item.QTY >= argsum &&
                        Math.Abs(outquery[0].QTY - argsum) >= Math.Abs(item.QTY - argsum))
                    {
                        outquery.Clear();
                        outquery.Add(item);
                    }
                }
            }
            else
            {
                return new List<T>();
            }

            // The result holds at most one element.
            return outquery.Select(s => s.DATA).ToList();
        }

        /// <summary>
        /// 匹配策略新增SHIPPING_STOCKUP_DETAIL
        /// </summary>
        /// <param name="wavetemp"></param>
        /// <param name="shippingStockuppros"></param>
        /// <param name="StockupLineId"></param>
        /// <param name="shippingStockupLists"></param>
        /// <param name="item"></param>
        /// <param name="vinvproItems"></param>
        /// <param name="stockupdic"></param>
        /// <param name="_invkeyQty"></param>
        /// <param name="ddoDetail"></param>
        /// <returns></returns>
        private decimal CreatStockDetail(wave_template wavetemp, PropertyInfo[] shippingStockuppros,
            List<shipping_stockup_detail> StockupLineId,
            List<shipping_stockup_detail> shippingStockupLists, WaveOrderStockupDetail item,
            IEnumerable<PropertyInfo> vinvproItems,
            KeyValuePair<string, Dictionary<vinventory, decimal>> stockupdic, decimal _invkeyQty,
            List<v_shipping_detail_list> ddoDetail)
        {
            // Walks the order lines in the order given, stopping once the pool quantity _invkeyQty
            // or the wave line's DISTRIBUTE_QTY runs out.
            foreach (var orderitem in ddoDetail)
            {
                if (_invkeyQty <= 0)
                {
                    break;
                }

                if (item.DISTRIBUTE_QTY == null || item.DISTRIBUTE_QTY <= 0)
                {
                    break;
                }

                // The pool's inner dictionary is read through its first key, so the inner
                // dictionaries are expected to hold a single entry; writing to it changes the
                // caller's dictionary.
                var inv = stockupdic.Value.FirstOrDefault().Key;
                decimal invAvlQty = 0m;

                // Open quantity for the order line comes from GetDecReduce applied to the order,
                // allocated, picked, shipped and stocked-up quantities.
                decimal orderQty = CommonMethod.GetDecReduce(orderitem.ORDER_QTY,
                    orderitem.ALLOCATED_QTY, orderitem.PICKED_QTY,
                    orderitem.SHIPPED_QTY,
                    orderitem.STOCKUP_QTY);
                if (orderQty > 0)
                {
                    // Caps the amount at what the wave line still has to distribute. Example: open
                    // 6, DISTRIBUTE_QTY 4 and pool 10 give a row of 4, leave the pool at 6 and
                    // DISTRIBUTE_QTY at 0, so the next pass breaks.
                    if (item.DISTRIBUTE_QTY < orderQty)
                    {
                        orderQty = CommonMethod.GetDecValue(item.DISTRIBUTE_QTY);
                    }

                    // Returns the highest existing LINE_ID for this order line, and the new row is
                    // numbered one above it.
                    decimal stockidx = GetStockuoLineId(StockupLineId, orderitem);
                    var zendetail = SetShippingStockUoDetail(orderitem);
                    // 设置订单的分配量是3/库存为2/还需要生成量为1
                    if (_invkeyQty - invAvlQty >= orderQty)
                    {
                        zendetail.STOCKUP_QTY = orderQty;
                        stockupdic.Value[inv] = stockupdic.Value[inv] - orderQty;
                        _invkeyQty -= orderQty;
                    }
                    else
                    {
                        // The pool cannot cover the line, so the row takes all of it and the pool
                        // entry is zeroed.
                        zendetail.STOCKUP_QTY = _invkeyQty - invAvlQty;
                        stockupdic.Value[inv] = 0;
                        _invkeyQty = 0;
                    }

                    if (zendetail.STOCKUP_QTY != null && zendetail.STOCKUP_QTY > 0)
                    {
                        #region 复值操作

                        zendetail.PICKED_QTY = 0m;
                        zendetail.LINE_ID = stockidx + 1;
                        // Copies each tracked inventory attribute onto the new row when
                        // shipping_stockup_detail has a property of the same name, so the row
                        // records which stock it came from.
                        foreach (var fielditem in vinvproItems)
                        {
                            PropertyInfo invp =
                                shippingStockuppros.FirstOrDefault(f => f.Name == fielditem.Name);
                            if (invp != null)
                            {
                                invp.SetValue(zendetail, fielditem.GetValue(inv, null), null);
                            }
                        }

                        AutoFillModelData(zendetail);
                        zendetail.CARTON_ID = wavetemp.CARTON_ID;
                        zendetail.RELEASE_STATUS = "10";
                        shippingStockupLists.Add(zendetail);
                        // Adding the row to StockupLineId lets the next GetStockuoLineId call for
                        // the same order line see it and number past it.
                        StockupLineId.Add(zendetail);
                        stockidx++;
                        #endregion

                        // Lowers DISTRIBUTE_QTY and raises the order line's STOCKUP_QTY, so later
                        // passes and later calls work from quantities that already count this row.
                        orderQty = CommonMethod.GetDecReduce(new decimal?(orderQty),
                            zendetail.STOCKUP_QTY);
                        item.DISTRIBUTE_QTY = CommonMethod.GetDecReduce(item.DISTRIBUTE_QTY,
                            zendetail.STOCKUP_QTY);
                        orderitem.STOCKUP_QTY = CommonMethod.GetDecPlus(orderitem.STOCKUP_QTY,
                            zendetail.STOCKUP_QTY);

                        if (orderQty > 0 && _invkeyQty <= 0)
                        {
                            break;
                        }
                    }
                }
            }

            // Returns the unspent pool quantity so the caller can carry it to other wave lines.
            return _invkeyQty;
        }
        /// <summary>
        /// 拣货then播种
        /// </summary>
        /// <param name="stockupDetail">拣货规则</param>
        /// <param name="inventList">可用库存</param>
        /// <param name="otherStockupInfo">其他拣货量</param>
        /// <param name="vinvproItems"></param>
        /// <param name="stockupSumdata">订单分配汉词</param>
        private static void PickThenSowStockupInv(List<stockup_rule_detail> stockupDetail, List<vinventory> inventList,
            List<shipping_stockup_detail> otherStockupInfo, out IEnumerable<PropertyInfo> vinvproItems,
            out Dictionary<string, Dictionary<vinventory, decimal>> stockupSumdata)
        {
            List<string> stockupfieldList = new List<string>();
            //获取库存匹配列
            List<stockup_rule_detail> filterStockupFields = stockupDetail
                .Where(w => w.IS_STOCKUP_TRACKING.Equals("Y")).ToList();
            stockupfieldList = filterStockupFields.Select(s => s.FIELD_ID).ToList();
            // Only vinventory properties named by a rule field with IS_STOCKUP_TRACKING "Y" take
            // part, sorted by name so every key joins values in the same order.
            PropertyInfo[] vinvpros =
                typeof(vinventory)
                    .GetProperties(); //属性名（FieldName）、可用数量UseableQunatity、属性值(FieldValue)
            //需要参与匹配库存的属性
            vinvproItems = vinvpros.Where(w => stockupfieldList.Contains(w.Name)).OrderBy(q => q.Name);
            //通过属性名把相同库存划分
            stockupSumdata = new Dictionary<string, Dictionary<vinventory, decimal>>();
            foreach (var vinvitem in inventList)
            {
                // The pool key joins the non-null tracked values. Dates are cut to yyyy-MM-dd, so
                // rows that differ only in time of day share a pool.
                string ids = string.Empty;
                foreach (var fielditem in vinvproItems)
                {
                    if (fielditem.GetValue(vinvitem, null) != null)
                    {
                        if (fielditem.PropertyType == typeof(DateTime?) ||
                            fielditem.PropertyType == typeof(DateTime))
                        {
                            ids += Convert.ToDateTime(fielditem.GetValue(vinvitem, null)).ToString("yyyy-MM-dd");
                        }
                        else
                        {
                            ids += fielditem.GetValue(vinvitem, null)?.ToString();
                        }

                    }

                }

                // The first row with a key becomes the pool's only entry, and later rows with that
                // key add their AVAILABLE_QTY to it. AVAILABLE_QTY is read through .Value, so
                // every row must have it set.
                if (!stockupSumdata.ContainsKey(ids))
                {
                    stockupSumdata.Add(ids, new Dictionary<vinventory, decimal>() { { vinvitem, vinvitem.AVAILABLE_QTY.Value } });
                }
                else
                {
                    var dic = stockupSumdata[ids];
                    var key = stockupSumdata[ids].FirstOrDefault().Key;
                    dic[key] += vinvitem.AVAILABLE_QTY.Value;
                }
            }




            //手动配货略过的库存

            IOrderedEnumerable<PropertyInfo> matchingpros =
                typeof(shipping_stockup_detail).GetProperties()
                    .Where(w => stockupfieldList.Contains(w.Name))
                    .OrderBy(q => q.Name); //属性名（FieldName）、可用数量UseableQunatity、属性值(FieldValue)
            // Existing stock-up rows are keyed the same way from same-named
            // shipping_stockup_detail properties, and their unpicked quantity (STOCKUP_QTY less
            // PICKED_QTY) is taken off the matching pools.
            foreach (var vinvitem in otherStockupInfo)
            {
                string ids = string.Empty;
                foreach (var fielditem in matchingpros)
                {
                    if (fielditem.GetValue(vinvitem, null) != null)
                    {
                        if (fielditem.PropertyType == typeof(DateTime?) ||
                            fielditem.PropertyType == typeof(DateTime))
                        {
                            ids += Convert.ToDateTime(fielditem.GetValue(vinvitem, null)).ToString("yyyy-MM-dd");
                        }
                        else
                        {
                            ids += fielditem.GetValue(vinvitem, null)?.ToString();
                        }
                    }
                }

                foreach (var stockup in stockupSumdata)
                {
                    // This is a substring test, so a key can reduce more than one pool, and a row
                    // whose tracked values are all null yields an empty key that matches every
                    // pool.
                    if (stockup.Key.Contains(ids))
                    {
                        decimal orderStockQty = CommonMethod.GetDecReduce(vinvitem.STOCKUP_QTY,
                            vinvitem.PICKED_QTY);
                        var dic = stockupSumdata[stockup.Key];
                        var key = stockupSumdata[stockup.Key].FirstOrDefault().Key;
                        dic[key] -= orderStockQty;
                    }
                }
            }
        }

        /// <summary>
        /// 生成SHIPPING_STOCKUP_DETAIL
        /// </summary>
        /// <param name="ownerIds">货主ID</param>
        /// <param name="skuIds">货品ID</param>
        /// <param name="picLocIds">拣货库位ID</param>
        /// <param name="shipping_detail_list"></param>
        /// <param name="stockupLotAttr"></param>
        /// <returns></returns>
        public List<shipping_stockup_detail> SerStockuoDetail(List<string> ownerIds, List<string> skuIds,
            List<string> picLocIds = null,
            List<v_shipping_detail_list> shipping_detail_list = null, List<string> stockupLotAttr = null)
        {

            // Only rows with status 10 or 20 whose STOCKUP_QTY exceeds PICKED_QTY are loaded, with
            // a null PICKED_QTY counted as 0.
            DefaultLambdaExpression<shipping_stockup_detail> where = new DefaultLambdaExpression<shipping_stockup_detail>(q =>
                ownerIds.Contains(q.OWNER_ID) && skuIds.Contains(q.SKU_ID) &&
                new int[] { 10, 20 }.Contains(q.STOCKUP_STATUS_SC) && q.STOCKUP_QTY - (q.PICKED_QTY ?? 0) > 0);
            // The detail list and lot attributes go to SetLambdaQuery along with the filter before
            // the expression is built and run.
            SetLambdaQuery(shipping_detail_list, stockupLotAttr, where);
            var soitem = _repo.GetByQuery(where.GetExpression());

            // The location filter runs in memory on the loaded rows, and only when picLocIds is
            // non-empty.
            if (picLocIds != null && picLocIds.Count > 0)
            {
                soitem = soitem.Where(w => picLocIds.Contains(w.PALLET_LOC_ID)).ToList();
            }
            // 减去已下发
            if (soitem.Count > 0)
            {
                // Order ids and line ids are queried as two separate sets, so some pick rows may
                // pair an order with another order's line; the per-row match below keeps only
                // exact order and line pairs.
                List<string> osiids = soitem.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                List<decimal?> osilineids = soitem.Select(s => s.ORDER_LINE_ID).Distinct().ToList();
                var shippings = _repo.GetByQuery<shipping_pick_detail>(q =>
                    osiids.Contains(q.SHIPPING_ORDER_ID) &&
                    osilineids.Contains(q.ORDER_LINE_ID));
                if (shippings.Count > 0)
                {
                    var deducted = new Dictionary<string, decimal>();
                    foreach (var osiitem in soitem)
                    {
                        var temp = shippings.Where(w => w.SHIPPING_ORDER_ID == osiitem.SHIPPING_ORDER_ID &&
                                                        w.ORDER_LINE_ID == osiitem.ORDER_LINE_ID);
                        if (temp != null && temp.ToList().Count > 0)
                        {
                            // Quantity already allocated to picking for the same order line is
                            // taken off once across its lines, so only the part not yet sent to
                            // picking remains.
                            osiitem.STOCKUP_QTY = CommonMethod.GetDecReduceOnce(deducted, osiitem.SHIPPING_ORDER_ID + "|" + osiitem.ORDER_LINE_ID, osiitem.STOCKUP_QTY, temp.Sum(s => s.ALLOCATED_QTY));
                        }
                    }
                }
            }

            // The lowered STOCKUP_QTY values are set only on the returned objects; nothing here
            // saves them.
            return soitem;
        }

        /// <summary>
        /// 获取LINEID
        /// </summary>
        /// <param name="StockupLineId">所有的行</param>
        /// <param name="orderdetail">订单</param>
        /// <returns></returns>
        private decimal GetStockuoLineId(List<shipping_stockup_detail> StockupLineId,
            v_shipping_detail_list orderdetail)
        {
            // Rows already built in this run are checked first, and the repository is queried only
            // when none exist for this order line, so saved rows are not checked once an in-memory
            // row exists.
            List<shipping_stockup_detail> stockuplist = StockupLineId.Where(w =>
                    w.SHIPPING_ORDER_ID == orderdetail.SHIPPING_ORDER_ID && w.ORDER_LINE_ID == orderdetail.LINE_ID)
                .ToList();
            if (stockuplist == null || stockuplist.Count < 1)
                stockuplist = _repo.GetByQuery<shipping_stockup_detail>(q =>
                    q.SHIPPING_ORDER_ID == orderdetail.SHIPPING_ORDER_ID &&
                    q.ORDER_LINE_ID == orderdetail.LINE_ID);
            // Stock-up line ids for order line n lie between n×10000 and (n+1)×10000, and this
            // takes n as the whole-number part of LINE_ID.
            int lineid = int.Parse(Math.Truncate(orderdetail.LINE_ID).ToString());
            // Example: order LINE_ID 3 with rows 30001 and 30002 gives 30002, so the caller
            // numbers the next row 30003.
            var supdetailOfmaxId = stockuplist.Where(w => w.LINE_ID < (lineid + 1) * 10000m).Count() == 0 ? 0m : stockuplist
                .Where(w => w.LINE_ID < (lineid + 1) * 10000m)
                .Max(m => m.LINE_ID);
            if (supdetailOfmaxId == 0)
                supdetailOfmaxId = orderdetail.LINE_ID * 10000;
            return supdetailOfmaxId;
        }
    }
}
