/*
 * Serves the customs-declaration side of the warehouse. It turns load-order details into one
 * order-line payload with per-item weight and volume, and saves and reads back per-load and
 * per-transfer user-defined fields. It also reports available stock for a pallet at a location,
 * flags packs, and parses a scanned code's query string into a dynamic object.
 * InsertWhShippingInfo and GetWhShippingInfo form a pair: the read returns rows in the same
 * WhShippingInfo shape the write consumes, with the load's UDF8–10 repeated on each row. Writes go
 * through the shared _repo and _unitOfWork, and only InsertWhShippingInfo wraps them in an
 * explicit transaction.
 */
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Config;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Ex;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Ofb;
using Quantum.FrameWorkCore.Util;
using Quantum.FrameWorkCore.Util.ConvertEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Where;
using Quantum.FrameWorkCore.Where.Custom;
using SCM.WMS7.DH;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Jalvavia;
using SCM.WMS7.DTO.Mobile.API;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.UntilsClass;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class JalvaviaService : BaseService, IJalvaviaService
    {

        /// <summary>
        /// Builds exactly one header DTO whose or_line_item holds one entry per load detail, in
        /// input order. Header totals come from the load details' own summed fields, while item
        /// weight and volume are recomputed from case-level pack data, so the two need not agree.
        /// </summary>
        public List<OrLineByWmsLoadingDTO> OrLine(List<load_order_detail> loadOrderDetails, List<shipping_order_detail> shippingDetails)
        {
            // Fallback pack quantity when no level-3 pack row exists, so the division below
            // divides by one.
            int Is = 1;
            // Divisor applied to the summed pack VOLUME, e.g. 120000 becomes 0.12.
            int OrConvertWeight = 1000000;

            List<OrLineByWmsLoadingDTO> orLineByWmsLoading = new List<OrLineByWmsLoadingDTO>();
            List<OrLineItemByWmsLoadingDTO> orList = new List<OrLineItemByWmsLoadingDTO>();
            List<string> pickids = loadOrderDetails.Select(a => a.PACK_ID).Distinct().ToList();
            // One query covers every pack in the load; levels 1 and 3 are fetched, though the loop
            // reads only level 3.
            List<pack_detail> packDetails = _repo.GetByQuery<pack_detail>(d => pickids.Contains(d.PACK_ID) && (d.PACK_LEVEL == "1" || d.PACK_LEVEL == "3"), true, false);
            // Active SkuProperty codes, used to turn each shipping line's SKU_PROPERTY into its
            // CODE_NAME.
            List<lot_attribute_code> skuLots = _repo.GetByQuery<lot_attribute_code>(d => d.GROUP_ID == "SkuProperty" && d.IS_ACTIVE == "Y", true, false);
            foreach (load_order_detail item in loadOrderDetails)
            {
                // The shipping line is matched on order id plus line id; when none matches, the
                // receipt id and SKU property name stay null.
                var customs_declaration = shippingDetails.Where(a => a.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && a.LINE_ID == item.ORDER_LINE_ID)?.FirstOrDefault()?.RECEIPT_ID;
                var skuPro = shippingDetails.Where(a => a.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && a.LINE_ID == item.ORDER_LINE_ID)?.FirstOrDefault()?.SKU_PROPERTY;
                var skuproname = skuLots.Where(a => a.CODE_ID == skuPro)?.FirstOrDefault()?.CODE_NAME;
                // The case-level (level 3) pack row. When it is missing, length, width, height,
                // tare and volume default to 0, so the item's weight and volume come out 0.
                var packcs = packDetails.Where(a => a.PACK_ID == item.PACK_ID && a.PACK_LEVEL == "3")?.FirstOrDefault();
                decimal? length = packcs?.LENGTH ?? 0;
                decimal? height = packcs?.HEIGHT ?? 0;
                decimal? width = packcs?.WIDTH ?? 0;
                decimal? tare = packcs?.TARE ?? 0;
                decimal? volume = packcs?.VOLUME ?? 0;
                var packqty = packcs?.PACK_QTY ?? Is;
                // Number of cases on the line: loaded quantity divided by units per case.
                var qc = item.LOAD_QTY / packqty;
                // Example: LOAD_QTY 24, PACK_QTY 12, TARE 5 gives qc 2 and weight 10.
                decimal? weight = qc * tare;
                var qc1 = item.LOAD_QTY / packqty;
                var qc2 = qc1 * volume;
                decimal vt = OrConvertWeight;
                // Same example with VOLUME 60000: qc2 is 120000 and vc is 120000 / 1000000 = 0.12.
                decimal? vc = qc2 / vt;
                var value = new OrLineItemByWmsLoadingDTO
                {
                    ITEM_ID = item.SKU_ID,
                    ORL_COUNT = item.LOAD_QTY.Value,
                    OLI_WEIGHT = weight,
                    OLI_VOLUME = vc,
                    LENGTH = length.Value,
                    WIDTH = width.Value,
                    HEIGHT = height.Value,
                    OLI_UDF6 = customs_declaration,
                    OLI_UDF7 = skuproname,
                    OLI_UDF8 = item.SHIPPING_CONTAINER_ID,
                    OLI_UDF9 = item.LPN_ID,
                    OLI_UDF10 = item.CASE_ID
                };
                orList.Add(value);
            }
            // Sum over nullable values skips nulls and yields 0 for an empty list, so .Value here
            // has a value; PACKAGE_COUNT and ORL_COUNT both carry the total loaded quantity.
            OrLineByWmsLoadingDTO orLineByWmsLoading1 = new OrLineByWmsLoadingDTO()
            {
                PACKAGE_REMARK = "件",
                PACKAGE_COUNT = loadOrderDetails.Sum(a => a.LOAD_QTY).Value,
                PACKAGE_COUNT_UOM = "件",
                ORL_COUNT = loadOrderDetails.Sum(a => a.LOAD_QTY).Value,
                WEIGHT = loadOrderDetails.Sum(a => a.TOTAL_GROSS_WGT).Value,
                WEIGHT_UOM = "千克",
                VOLUME = loadOrderDetails.Sum(a => a.TOTAL_VOLUME).Value,
                VOLUME_UOM = "立方米",
                or_line_item = orList
            };
            orLineByWmsLoading.Add(orLineByWmsLoading1);
            return orLineByWmsLoading;
        }

        /// <summary>
        /// OMS装车调拨件信息传WMS
        /// </summary>
        /// <param name="whShippingInfos"></param>
        public void InsertWhShippingInfo(List<WhShippingInfo> whShippingInfos)
        {

            // Rejects an empty payload before any transaction is opened.
            if (whShippingInfos == null || whShippingInfos.Count == 0)
            {
                throw new Exception("提交数据不能为空");
            }
            // The transaction is opened on the same DataContext the unit of work commits through,
            // so the per-row commits below stay provisional until tran.Commit.
            using (var tran = _unitOfWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    // Distinct non-empty load ids; at least one is required.
                    IEnumerable<string> orderIDs = whShippingInfos.FindAll(d => !string.IsNullOrEmpty(d.LOAD_ID)).Select<WhShippingInfo, string>(d => d.LOAD_ID).Distinct();
                    if (orderIDs == null || orderIDs.Count() == 0)
                    {
                        throw new Exception("提交数据装车单号信息为空");
                    }
                    IEnumerable<string> guids = whShippingInfos.FindAll(d => !string.IsNullOrEmpty(d.CUSTOMER_ID)).Select<WhShippingInfo, string>(d => d.CUSTOMER_ID).Distinct();
                    if (guids == null || guids.Count() == 0)
                    {
                        throw new Exception("提交数据调拨件信息为空");
                    }
                    //获取到需要更新的装车单
                    List<load_order> load_Orders = _repo.GetByQuery<load_order>(d => orderIDs.Contains(d.LOAD_ID), true, false);
                    if (load_Orders == null || load_Orders.Count == 0)
                    {
                        throw new Exception("未找到装车单号" + string.Join('|', orderIDs) + "信息为空");
                    }
                    //获取到需要更新的调拨件
                    List<load_transfer_detail> transfers = _repo.GetByQuery<load_transfer_detail>(d => guids.Contains(d.CUSTOMER_ID), true, false);
                    if (transfers == null || transfers.Count == 0)
                    {
                        throw new Exception("未找到调拨件" + string.Join('|', orderIDs) + "信息为空");
                    }
                    //更新装车单
                    load_Orders.ForEach(d =>
                    {
                        var val = whShippingInfos.FirstOrDefault(wd => wd.LOAD_ID == d.LOAD_ID);
                        if (val != null)
                        {
                            d.LOAD_UDF8 = val.LOAD_UDF8;
                            d.LOAD_UDF9 = val.LOAD_UDF9;
                            d.LOAD_UDF10 = val.LOAD_UDF10;
                        }
                    });
                    //更新调拨件
                    foreach (var info in whShippingInfos)
                    {
                        transfers.FindAll(d => d.CUSTOMER_ID == info.CUSTOMER_ID && info.LOAD_ID == d.LOAD_ID).ForEach(d =>
                        {
                            // For repeated (load, customer) pairs this always finds the first
                            // submitted row, so every pass writes that row's values.
                            var val = whShippingInfos.FirstOrDefault(wd => wd.LOAD_ID == d.LOAD_ID && wd.CUSTOMER_ID == d.CUSTOMER_ID);
                            if (val != null)
                            {
                                d.LTD_UDF1 = val.LTD_UDF1;
                                d.LTD_UDF2 = val.LTD_UDF2;
                                d.LTD_UDF3 = val.LTD_UDF3;
                                d.LTD_UDF4 = val.LTD_UDF4;
                                d.LTD_UDF5 = val.LTD_UDF5;
                                d.LTD_UDF6 = val.LTD_UDF6;
                                d.LTD_UDF7 = val.LTD_UDF7;
                                d.LTD_UDF8 = val.LTD_UDF8;
                                d.LTD_UDF9 = val.LTD_UDF9;
                                d.LTD_UDF10 = val.LTD_UDF10;
                                d.LTD_UDF11 = val.LTD_UDF11;
                                d.LTD_UDF12 = val.LTD_UDF12;
                                d.LTD_UDF13 = val.LTD_UDF13;
                                d.LTD_UDF14 = val.LTD_UDF14;
                                d.LTD_UDF15 = val.LTD_UDF15;
                                d.LTD_UDF16 = val.LTD_UDF16;
                                d.LTD_UDF17 = val.LTD_UDF17;
                                d.LTD_UDF18 = val.LTD_UDF18;
                                d.LTD_UDF19 = val.LTD_UDF19;
                                d.LTD_UDF20 = val.LTD_UDF20;
                                d.LTD_UDF21 = val.LTD_UDF21;
                                d.LTD_UDF22 = val.LTD_UDF22;
                                d.LTD_UDF23 = val.LTD_UDF23;
                                d.LTD_UDF24 = val.LTD_UDF24;
                                d.LTD_UDF25 = val.LTD_UDF25;
                                d.LTD_UDF26 = val.LTD_UDF26;
                                d.LTD_UDF27 = val.LTD_UDF27;
                                d.LTD_UDF28 = val.LTD_UDF28;
                                d.LTD_UDF29 = val.LTD_UDF29;
                                d.LTD_UDF30 = val.LTD_UDF30;
                            }
                        });
                        // Commits once per submitted row; the first call also saves the load-order
                        // changes made above.
                        _unitOfWork.Commit(true);
                    }
                    // Changes become durable only here; any exception before this point goes to
                    // the rollback path.
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        // Reset and rollback run in that order. If either throws, that error is
                        // only logged at debug level, so the caller still receives the original
                        // message wrapped in a BusinessException.
                        _unitOfWork.Reset();
                        tran.Rollback();
                    }
                    catch (Exception ey)
                    {
                        LogEx.LogDebug(ey.Message);
                    }
                    throw new BusinessException("提交错误:" + ex.Message);
                }
            }
        }

        /// <summary>
        /// 获取装车调拨件信息
        /// </summary>
        /// <param name="LOAD_ID"></param>
        public object GetWhShippingInfo(string LOAD_ID)
        {
            load_order order = _repo.Get<load_order>(d => LOAD_ID == d.LOAD_ID, false);
            // Customer ids come from the load's detail lines rather than its transfers, so a
            // customer with no transfer row still appears in customersIDs.
            var customersIDs = _repo.GetByQuery<load_order_detail>(d => LOAD_ID == d.LOAD_ID, true, false).FindAll(d => !string.IsNullOrEmpty(d.CUSTOMER_ID)).Select<load_order_detail, string>(d => d.CUSTOMER_ID).Distinct();
            List<load_transfer_detail> load_Transfers = _repo.GetByQuery<load_transfer_detail>(d => LOAD_ID == d.LOAD_ID, true, false);
            List<WhShippingInfo> whShippingInfos = new List<WhShippingInfo>();

            // One row per transfer of this load, with the load-level UDF8–10 repeated on each,
            // matching what InsertWhShippingInfo reads back in.
            load_Transfers.ForEach(d =>
            {
                whShippingInfos.Add(new WhShippingInfo()
                {
                    LOAD_ID = d.LOAD_ID,
                    CUSTOMER_ID = d.CUSTOMER_ID,
                    LTD_UDF1 = d.LTD_UDF1,
                    LTD_UDF2 = d.LTD_UDF2,
                    LTD_UDF3 = d.LTD_UDF3,
                    LTD_UDF4 = d.LTD_UDF4,
                    LTD_UDF5 = d.LTD_UDF5,
                    LTD_UDF6 = d.LTD_UDF6,
                    LTD_UDF7 = d.LTD_UDF7,
                    LTD_UDF8 = d.LTD_UDF8,
                    LTD_UDF9 = d.LTD_UDF9,
                    LTD_UDF10 = d.LTD_UDF10,
                    LTD_UDF11 = d.LTD_UDF11,
                    LTD_UDF12 = d.LTD_UDF12,
                    LTD_UDF13 = d.LTD_UDF13,
                    LTD_UDF14 = d.LTD_UDF14,
                    LTD_UDF15 = d.LTD_UDF15,
                    LTD_UDF16 = d.LTD_UDF16,
                    LTD_UDF17 = d.LTD_UDF17,
                    LTD_UDF18 = d.LTD_UDF18,
                    LTD_UDF19 = d.LTD_UDF19,
                    LTD_UDF20 = d.LTD_UDF20,
                    LTD_UDF21 = d.LTD_UDF21,
                    LTD_UDF22 = d.LTD_UDF22,
                    LTD_UDF23 = d.LTD_UDF23,
                    LTD_UDF24 = d.LTD_UDF24,
                    LTD_UDF25 = d.LTD_UDF25,
                    LTD_UDF26 = d.LTD_UDF26,
                    LTD_UDF27 = d.LTD_UDF27,
                    LTD_UDF28 = d.LTD_UDF28,
                    LTD_UDF29 = d.LTD_UDF29,
                    LTD_UDF30 = d.LTD_UDF30,
                    LOAD_UDF8 = order.LOAD_UDF8,
                    LOAD_UDF9 = order.LOAD_UDF9,
                    LOAD_UDF10 =order.LOAD_UDF10
                });
            });
            // Anonymous result with two members; a load with no transfers gives an empty
            // whShippingInfos.
            return new { customersIDs, whShippingInfos };
        }

        #region 通过托盘码获取库存数量
        public object CheckLpnByLoc(string Loc, string LpnId)
        {

            // A pallet at one location can have several inventory rows, so their AVAILABLE_QTY
            // values are summed, e.g. rows of 5 and 3 give qty 8.
            var inventory = _repo.GetByQuery<vinventory>(p => p.LPN_ID == LpnId && p.LOC == Loc, true, false);
            if (inventory.Any()==false)
            {
                // No row for this pallet at this location is treated as a wrong scan.
                throw new BusinessException(C.R("扫描标签错误"));
            }

            return new { qty = inventory.Sum(a => a.AVAILABLE_QTY) };
        }
        #endregion

        /// <summary>
        /// Sets PACK_UDF1 to "Y" on every pack found; ids with no pack are ignored, and an error is
        /// raised only when none match.
        /// </summary>
        public void BatchUpdatePackUdf(List<string> Ids)
        {
            var packlst = _repo.GetByQuery<pack>(p => Ids.Contains(p.PACK_ID), true, false);
            if (packlst == null || packlst.Any()==false)
            {
                throw new BusinessException(C.R("包装数据错误"));
            }
            packlst.ForEach(d =>
            {
                d.PACK_UDF1 = "Y";
            });


            // Saved directly through the unit of work, without an explicit transaction.
            _unitOfWork.Commit(true);//提交更改
        }

        /// <summary>
        /// Parses the query part of a scanned code into an ExpandoObject, e.g.
        /// "code?sn=123&amp;lot=A1" gives sn "123" and lot "A1".
        /// </summary>
        public object GetBarocdeCheckAnalysis(string barcode)
        {

            if (!barcode.Contains("?"))
            {
                throw new Exception("二维码格式不正确");
            }
            // Only the text between the first and second '?' is parsed.
            var st = barcode.Split("?")[1];
            var arrQr = new[] { st };
            if (st.Contains("&"))
            {
                arrQr = st.Split("&");
            }
            dynamic json = new ExpandoObject();
            foreach (var item in arrQr)
            {
                if (item.Contains("="))
                {
                    // The key is the text before the first '=' and the value runs to the next '=';
                    // anything after a second '=' is dropped, values are not URL-decoded, and
                    // parts without '=' are skipped.
                    var qrKeyValue = item.Split("=");
                    var key = qrKeyValue[0];
                    var value = qrKeyValue[1];
                    // When a key repeats, the later value wins.
                    SetDybanucVa1ue(json, key, value);
                }
            }
            return json;
        }

        /// <summary>
        /// Treats the expando as its IDictionary view and returns the same object it was given.
        /// </summary>
        private static object SetDybanucVa1ue(object d, string key, string value)
        {
            IDictionary<string, object> dictionary = d as IDictionary<string, object>;
            // Checks for the key on a copied dictionary before writing.
            if (!dictionary.ToDictionary(k => k.Key, v => v.Value).ContainsKey(key))
            {
                dictionary.Add(key, value);
            }
            else
            {
                // Remove then Add because the expando's dictionary throws on Add of an existing
                // key; the net effect is overwriting the value.
                dictionary.Remove(dictionary.First(f => f.Key == key));
                dictionary.Add(key, value);
            }

            return d;
        }

    }
}
