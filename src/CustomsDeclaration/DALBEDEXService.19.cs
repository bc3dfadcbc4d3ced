/*
 * Provides warehouse lookups for a waybill-driven picking flow, all reading through the shared
 * _repo repository. The main query gathers one customer's shipping rows for a waybill and loads
 * their pick lines. It groups those lines by SKU, location, lot attribute and production date,
 * totals the quantities, and orders the result so lines whose SKU code equals the order's code
 * come first. Other methods fetch pick rows by order, pallet or location usage, list a waybill's
 * SKUs, and return the newest pick of one SKU on a waybill. Empty results mostly end the call with
 * an Exception carrying a Chinese message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Dapper;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.JsonExtend;
using Quantum.FrameWorkCore.Mvc;
using Quantum.FrameWorkCore.WebClient;
using Quantum.FrameWorkCore.BaseClass.Model;
using SCM.Contract.Common.Model;
using SCM.Contract.IService;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.Extension;
using SCM.WMS7.Model.DTO;
using SCM.Contract.Log;
using SCM.Contract.Mobile.Model;
using System.Linq.Expressions;
using SCM.Contract.ConvertValue;
using SCM.WMS7.Model;
using Quantum.FrameWorkCore.Extension.DataExtend;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using SCM.Contract.Cloud;
using SCM.WMS7.Model.DTO.E_Commerce;
using SCM.Contract.IService.E_Commerce;
using SCM.WMS7.Service.SkuManage;
using Newtonsoft.Json;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.ApplicationService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : BaseService, IYLYNService, IAppService
    {
        /// <summary>
        /// 通过运单查询拣货明细
        /// </summary>
        /// <param name="WaybillNo"></param>
        /// <param name="CutomerID"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public object QueryPickDetailByWayNo(string WaybillNo, string CutomerID, string Sord)
        {
            //运单货主拣货数据
            var shipingDetail = _repo.GetByQuery<v_shipping_list>(p => p.WAYBILL_NO == WaybillNo && p.CUSTOMER_ID == CutomerID && (p.ORDER_STATUS_SC == 15 || p.ORDER_STATUS_SC == 20 || p.ORDER_STATUS_SC == 25 || p.ORDER_STATUS_SC == 30));
            // Only rows with order status codes 15, 20, 25 or 30 qualify; if none match this
            // waybill and customer, the call throws.
            if (shipingDetail == null || !shipingDetail.Any())
                throw new Exception("未匹配到分配明细");
            var ordersIDs = shipingDetail.Select(d => d.SHIPPING_ORDER_ID);
            //出库单下所有拣货信息
            var pickDetailList = _repo.GetByQuery<v_shipping_pick_list>(p => ordersIDs.Contains(p.SHIPPING_ORDER_ID));
            if (pickDetailList == null || !pickDetailList.Any())
                throw new Exception("未匹配到分配明细");
            // SKU and location master rows are loaded once in bulk and looked up per group below,
            // so a missing master row leaves B_UDF5 or PK_LOGICAL_LOC null rather than failing.
            var skuIDs = pickDetailList.Select(d => d.SKU_ID);
            var skulist = _repo.GetByQuery<v_sku_list>(d => skuIDs.Contains(d.SKU_ID));
            var locs = pickDetailList.Select(d => d.LOC).Distinct();
            var loclist = _repo.GetByQuery<location>(d => locs.Contains(d.LOC));
            var groupbydetail = pickDetailList.GroupBy(d => new { SKU_ID = d.SKU_ID, SKU_NAME = d.SKU_NAME, LOC = d.LOC,LOT_ATTR03= d.LOT_ATTR03,PRODUCE_DATE= d.PRODUCE_DATE });

            List<PickDetailByWayNo> newlist = new List<PickDetailByWayNo>();
            foreach (var item in groupbydetail)
            {
                // Rows for the group are selected again by SKU, location, production date and lot
                // attribute, so the list is never empty. Its first PACK_ID initialises the shared
                // _skuPackService, whose pack "4" quantity (0 when null) becomes PACK_QTY.
                var pickDetailSubList = pickDetailList.FindAll(d => d.SKU_ID == item.Key.SKU_ID && d.LOC == item.Key.LOC && d.PRODUCE_DATE == item.Key.PRODUCE_DATE && d.LOT_ATTR03 == item.Key.LOT_ATTR03);
                _skuPackService.Init(pickDetailSubList.FirstOrDefault().PACK_ID);
                decimal packqty = _skuPackService.GetPack("4", true).PACK_QTY ?? 0;
                // Groups whose allocated total is zero are skipped, but only after the pack lookup
                // has already run.
                if (pickDetailSubList.Sum(d => d.ALLOCATED_QTY) == decimal.Zero)
                    continue;
                // UNPICK_QTY is the allocated sum and ALLOCATED_QTY is allocated plus picked. For
                // example, rows allocated 3 and 2 with 1 picked give UNPICK 5, PICKED 1, ALLOCATED
                // 6. UDF35 comes from the first shipping row, so every line is compared with the
                // same code.
                newlist.Add(new PickDetailByWayNo()
                {
                    SKU_ID = item.Key.SKU_ID,
                    SKU_NAME = item.Key.SKU_NAME,
                    LOC = item.Key.LOC,
                    LOT_ATTR03 = item.Key.LOT_ATTR03,
                    PRODUCE_DATE = item.Key.PRODUCE_DATE ?? default(DateTime),
                    UNPICK_QTY = pickDetailSubList.Sum(x => x.ALLOCATED_QTY),
                    PICKED_QTY = pickDetailSubList.Sum(x => x.PICKED_QTY),
                    ALLOCATED_QTY = pickDetailSubList.Sum(x => x.ALLOCATED_QTY) + pickDetailSubList.Sum(x => x.PICKED_QTY),
                    UDF35 = shipingDetail?.FirstOrDefault()?.SO_UDF35,
                    B_UDF5 = skulist?.FirstOrDefault(d => d.SKU_ID == item.Key.SKU_ID)?.B_UDF5,
                    PK_LOGICAL_LOC = loclist?.FirstOrDefault(d => d.LOC == item.Key.LOC)?.PK_LOGICAL_LOC,
                    PACK_QTY = packqty,
                    LPN_ID_LIST = pickDetailSubList.Select(a=>a.LPN_ID).ToList()
                });
            }
            // SKUs are walked in ascending order. A line is matched when both UDF35 and B_UDF5 are
            // non-empty and equal. Matched and unmatched lines are each sorted by production date,
            // then by logical location.
            List<PickDetailByWayNo> hasYlCodeList = new List<PickDetailByWayNo>();
            List<PickDetailByWayNo> hasoutYlCodeList = new List<PickDetailByWayNo>();
            foreach (var sku in newlist.Select(d => d.SKU_ID).Distinct().OrderBy(d => d))
            {
                var matchList = newlist.FindAll(d => !string.IsNullOrEmpty(d.UDF35) && !string.IsNullOrEmpty(d.B_UDF5) && d.B_UDF5 == d.UDF35 && sku == d.SKU_ID)
                            .OrderBy(d => d.PRODUCE_DATE).ThenBy(d => d.PK_LOGICAL_LOC).ToList();
                var unmatchList = newlist.FindAll(d => sku == d.SKU_ID && !matchList.Contains(d))
                    .OrderBy(d => d.PRODUCE_DATE).ThenBy(d => d.PK_LOGICAL_LOC).ToList();
                hasYlCodeList.AddRange(matchList);
                hasoutYlCodeList.AddRange(unmatchList);
            }
            // All matched lines of every SKU come before any unmatched line. For example, SKU A
            // with matched m1 and unmatched u1, plus SKU B with matched m2, yields m1, m2, u1.
            hasYlCodeList.AddRange(hasoutYlCodeList);
            newlist = hasYlCodeList;
            return newlist;
        }
            

        /// <summary>
        /// 通过shippingid查拣货信息
        /// </summary>
        /// <param name="SHIPPING_ORDER_ID"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public List<shipping_pick_detail> GetPickedByOrderID(string SHIPPING_ORDER_ID)
        {
            // The filter tests whether the argument string contains each row's SHIPPING_ORDER_ID,
            // so any order ID that is a substring of the argument matches. If no rows match, the
            // call throws.
            var ids = _repo.GetByQuery<shipping_pick_detail>(p => SHIPPING_ORDER_ID.Contains(p.SHIPPING_ORDER_ID));
            if (ids == null || !ids.Any())
                throw new Exception("未匹配到分配明细");
            return ids;
        }

        /// <summary>
        /// The pick lines (pick view) allocated on this pallet: ScanLpn groups them by order and line.
        /// </summary>
        public List<v_shipping_pick_list> GetPickedByLPN(string LPN)
        {
            return _repo.GetByQuery<v_shipping_pick_list>(p => p.LPN_ID == LPN);
        }

        /// <summary>
        /// The pick detail rows on this pallet, which ScanLpn hands to the pick processor per line.
        /// </summary>
        public List<shipping_pick_detail> GetPickedDetailByLPN(string LPN)
        {
            return _repo.GetByQuery<shipping_pick_detail>(p => p.LPN_ID == LPN);
        }

        /// <summary>
        /// 获取库位
        /// </summary>
        /// <returns></returns>
        public List<location> GetLoction(string Type)
        {
            // Matches LOC_USAGE_SC exactly; an empty list is returned as is, without throwing.
            var ids = _repo.GetByQuery<location>(p => p.LOC_USAGE_SC == Type);
            return ids;
        }

        public List<object> GetSkuByWaybillNo(string wayno)
        {
            var shippings = _repo.GetByQuery<shipping_order>(p => p.WAYBILL_NO == wayno);
            var orderDetails = new List<shipping_order_detail>(); 
            // Only orders whose shipping_order_detail collection is loaded and non-empty
            // contribute lines.
            var listdetails = shippings.FindAll(d => (d.shipping_order_detail != null && d.shipping_order_detail.Count > 0));
            List<object> objctsku = new List<object>();
            listdetails.ForEach(d => { orderDetails.AddRange(d.shipping_order_detail); });
            // Lines are de-duplicated by SKU_NAME and the first is kept, so two SKU IDs that share
            // a name produce a single entry.
            orderDetails = orderDetails.GroupBy(c => c.SKU_NAME).Select(c => c.First()).ToList();
            foreach (var item in orderDetails)
            {
                objctsku.Add(new { SKU_ID = item.SKU_ID, SKU_NAME = item.SKU_NAME });
            }

            // Throws when the waybill yields no SKU at all, including when no order was found.
            if (objctsku.Count() == 0)
            {
                throw new Exception("未查到货品信息");
            }

            return objctsku;
        }
        public object GetShipPickDetailByWaybillNoAndSku(string wayno, string skuname)
        {
            v_shipping_pick_list pickDetail = new v_shipping_pick_list();
            object outdata = new object();
            var shippings = _repo.GetByQuery<shipping_order>(p => p.WAYBILL_NO == wayno);
            if (shippings == null || !shippings.Any())
                throw new Exception("未查到出库单信息");
            // Only the first order found for the waybill is searched, even if several share it.
            var orderId = shippings.FirstOrDefault().SHIPPING_ORDER_ID;

            // Among that order's pick rows for the SKU name, the one with the newest PICKED_DATE
            // is chosen.
            pickDetail = _repo.GetByQuery<v_shipping_pick_list>(n => n.SKU_NAME == skuname && n.SHIPPING_ORDER_ID == orderId).OrderByDescending(a => a.PICKED_DATE).ToList().FirstOrDefault();
            if (pickDetail != null && pickDetail.SHIPPING_ORDER_ID != null)
            {
                // vshipping may be null, in which case TRAILER_NUMBER and CUSTOMER_NAME come out
                // null in the anonymous result.
                var vshipping = _repo.Get<v_shipping_list>(p => p.SHIPPING_ORDER_ID == pickDetail.SHIPPING_ORDER_ID, false);
                outdata = new
                {
                    pickDetail.SHIPPING_ORDER_ID,pickDetail.PICK_ID, pickDetail.ORDER_LINE_ID,pickDetail.ORDER_STATUS_SC,pickDetail.PICKED_QTY,
                    pickDetail.LPN_ID,pickDetail.CASE_ID,pickDetail.SKU_ID,pickDetail.SKU_NAME,pickDetail.LOT_ATTR03,pickDetail.PRODUCE_DATE,
                    vshipping?.TRAILER_NUMBER,vshipping?.CUSTOMER_NAME,wayno
                };
            }
            else
            {
                // Throws when no pick row matches the SKU name on that order.
                throw new Exception("未查到拣货明细信息");
            }
            return outdata;
        }
    }
}
