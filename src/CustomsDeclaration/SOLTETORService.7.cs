/*
 * Serves outbound and receiving screens for customs declaration: it summarises received stock into
 * full boxes and leftovers, assigns scanned box codes to shipping order lines, and records and
 * saves reasons for lines that were not fully scanned. UploadCode maps each code to an item by its
 * last four characters, raises each line's SOD_UDF9 counter, and writes one lpn_detail row per
 * code through ChangeLpnDetail, all inside one transaction. GetShippingOrderReason compares those
 * counters with ordered quantities, and ConfirmShippingOrderReason stores the entered reasons in
 * BUYER_PO. GetavaQty fills per-warehouse SQL lists from templates, which the excuteSQL methods
 * then run.
 */
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.DTO.Api;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Linq.Expressions;
using SCM.Configration.DTO.Query;
using SCM.WMS7.Model.Models;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.Log;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Quantum.Framework;
using Microsoft.AspNetCore.Http;
using SCM.WMS7.DTO.Api.SOLTETOR;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SOLTETORService : BaseService, IYLLYService
    {
        /// <summary>
        /// Returns one row per SKU name and location, splitting the summed received quantity into
        /// whole boxes and a remainder by the SKU's PICK_BOTTOMING_QTY.
        /// </summary>
        public List<ReceiptDetailHistoryRemainQueryDTO> GetLPNReceivingDetail(SearchParameters searchParameters)
        {
            var result = new List<ReceiptDetailHistoryRemainQueryDTO>();

            // Paging applies to the raw history rows before the SKU filter below, so a full page
            // can still yield fewer groups.
            var list = _repo.GetByPage<receipt_detail_history>(searchParameters).ToList();

            var skuIds = list.Select(x => x.SKU_ID).Distinct().ToList();

            var skuUdfList = _repo.GetByQuery<sku_udf>(x => skuIds.Contains(x.SKU_ID) && x.SKU_UDF2 == "否");

            var skuRules = _repo.GetByQuery<sku_rule>(x => skuIds.Contains(x.SKU_ID));

            // Keeps only rows whose owner and SKU have a sku_udf record with SKU_UDF2 equal to the
            // literal used in the query above.
            list = list.Where(x => skuUdfList.Exists(p => p.OWNER_ID == x.OWNER_ID && p.SKU_ID == x.SKU_ID)).ToList();

            // Each group is one output row, and its first row supplies the receipt id and the
            // owner and SKU used for the rule lookup.
            foreach (var detail in list.GroupBy(x => new { x.SKU_NAME, x.LOC }))
            {
                var details = detail.ToList();

                //解析LPN箱规
                var detailModel = details.First();

                var remark2 = skuRules.Find(x => x.OWNER_ID == detailModel.OWNER_ID && x.SKU_ID == detailModel.SKU_ID)?.PICK_BOTTOMING_QTY;

                // A missing rule, a null quantity or a value of zero or below all compare false
                // and give a box size of 1, so the division below never divides by zero.
                decimal skuRuls = remark2 > 0 ? Convert.ToDecimal(remark2) : 1;

                ReceiptDetailHistoryRemainQueryDTO model = new ReceiptDetailHistoryRemainQueryDTO();

                model.RECEIPT_ID = detailModel.RECEIPT_ID;

                model.SKU_NAME = detailModel.SKU_NAME;

                model.LOC = detailModel.LOC;

                model.RECEIVED_QTY = details.Sum(x => x.RECEIVED_QTY.GetValueOrDefault());

                // With RECEIVED_QTY 25 and a box size of 10, this gives 2 boxes and the next line
                // gives a remainder of 5.
                model.LPN_QTY = Math.Floor((decimal)(model.RECEIVED_QTY / skuRuls));

                model.REMAIN_QTY = model.RECEIVED_QTY % skuRuls;

                result.Add(model);
            }

            return result;
        }

        /// <summary>
        /// 上传CODE
        /// </summary>
        /// <param name="shippingOrderId">出库订单号</param>
        /// <param name="codes">64位编码集合</param>
        public void UploadCode(string shippingOrderId, List<string> codes)
        {
            DTO_LOGIN_USER_INFO loginModel = UserContext.GetLoginUser();

            var shippingOrder = _repo.GetByQuery<v_shipping_list>(a => a.SHIPPING_ORDER_ID == shippingOrderId).FirstOrDefault();

            if (shippingOrder == null)
                throw new BusinessException(C.R("未找到出库订单"));

            //解析总共发货箱数
            List<string> skuUdfs = new List<string>();

            foreach (string sn in codes)
            {
                // The last four characters of each code identify the item, so every code must have
                // at least four characters or Substring throws.
                var code62 = sn.Substring(sn.Length - 4, 4);

                skuUdfs.Add(code62);
            }

            SearchParameters searchParameters = new SearchParameters();

            // A page size of 9999 returns all matching items in one call, up to that limit.
            searchParameters.PageInfo.PageSize = 9999;

            searchParameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
            {
                Field = "ItemUdf2",

                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.in_,

                Value = skuUdfs.ToArray()
            });

            searchParameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
            {
                Field = "TTID",

                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.eq,

                Value = loginModel.TTID
            });

            //使用物料62码去查询物料
            var itemList = SCMConfigrationClinet.GetInstance().SearchItems(searchParameters);

            List<string> skuids = itemList.Select(a => a.ItemID).Distinct().ToList();

            // Only order lines whose SKU matched one of the scanned codes are loaded, and only
            // these lines receive codes.
            var shippingDetails = _repo.GetByQuery<v_shipping_detail_list>(p => p.SHIPPING_ORDER_ID == shippingOrderId && skuids.Contains(p.SKU_ID));

            //描述：该物料有62Code码
            List<string> spskuids = shippingDetails.Select(a => a.SKU_ID).Distinct().ToList();

            var spItems = itemList.Where(a => spskuids.Contains(a.ItemID)).ToList();

            List<string> spskuUdf2s = spItems.Select(s => s.ItemUdf2).ToList();

            //描述：该物料无62Code码
            List<string> nospskuCodeCs = codes.Where(a => !spskuUdf2s.Contains(a.Substring(a.Length - 4, 4))).ToList();

            var lineids = shippingDetails.Select(a => a.LINE_ID).Distinct().ToList();

            var udfs = _repo.GetByQuery<shipping_detail_udf>(p => p.SHIPPING_ORDER_ID == shippingOrderId && lineids.Contains(p.LINE_ID));

            // All counter updates and lpn_detail inserts commit together or are rolled back
            // together.
            using (var tran = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
            {
                try
                {
                    // For each SKU, its codes are spread over its order lines in order, each line
                    // taking up to its remaining open quantity.
                    foreach (var codeD in shippingDetails.GroupBy(n => n.SKU_ID))
                    {
                        string skuid = codeD.Key;

                        // If no item matches, skuUdf2 is null, no code matches it, skuQty is 0,
                        // and the loop below breaks at once.
                        string skuUdf2 = itemList.Where(a => a.ItemID == skuid).FirstOrDefault()?.ItemUdf2;

                        List<string> skuCodes = codes.Where(a => a.Substring(a.Length - 4, 4) == skuUdf2).ToList();

                        decimal skuQty = Convert.ToDecimal(skuCodes.Count());

                        var newdetails = codeD.ToList();

                        foreach (var item in newdetails)
                        {
                            if (skuQty <= 0)
                                break;

                            var udf = udfs.Where(a => a.LINE_ID == item.LINE_ID).FirstOrDefault();

                            // SOD_UDF9 holds how many codes are already booked against the line,
                            // and an empty value counts as 0.
                            decimal udfCount = string.IsNullOrEmpty(item.SOD_UDF9) == true ? 0 : Convert.ToDecimal(item.SOD_UDF9);

                            decimal countQty = (item.ORDER_QTY - udfCount).Value;

                            if (countQty > 0)
                            {
                                // Example: ORDER_QTY 5 with SOD_UDF9 2 leaves 3 open; with 7 codes
                                // the line becomes 5, the first 3 codes go to it, and 4 remain for
                                // the next line.
                                if (skuQty > countQty)
                                {
                                    udf.SOD_UDF9 = Convert.ToString(udfCount + countQty);

                                    skuQty = skuQty - countQty;

                                    ChangeLpnDetail(shippingOrder, skuCodes.Take((int)countQty).ToList(), item.LINE_ID);

                                    skuCodes = skuCodes.Skip((int)countQty).Take((int)skuQty).ToList();
                                }
                                else
                                {
                                    // All remaining codes fit on this line, so they are all booked
                                    // here and nothing is left for later lines.
                                    udf.SOD_UDF9 = Convert.ToString(udfCount + skuQty);

                                    skuQty = 0;

                                    ChangeLpnDetail(shippingOrder, skuCodes, item.LINE_ID);

                                    skuCodes = new List<string>();
                                }
                            }

                            //解析最后一行
                            if (skuQty > 0 && newdetails.Last().LINE_ID == item.LINE_ID)
                            {
                                // Codes beyond the total ordered quantity are added to the SKU's
                                // last line, on top of any value set earlier in this same pass.
                                udf.SOD_UDF9 = Convert.ToString(Convert.ToDecimal(udf.SOD_UDF9) + skuQty);

                                ChangeLpnDetail(shippingOrder, skuCodes, item.LINE_ID);
                            }

                            // Each visited line's udf row is updated even when its counter did not
                            // change.
                            _repo.Update(udf);
                        }
                    }

                    // A line id of 0 makes ChangeLpnDetail save these codes with status 10 and an
                    // empty LPN_DUDF4.
                    ChangeLpnDetail(shippingOrder, nospskuCodeCs, 0);

                    // Pending repository changes are saved first and then the database transaction
                    // is committed.
                    _unitofWork.Commit();

                    tran.Commit();
                }
                catch (Exception ex)
                {
                    LogEx.LogError(ex);

                    try
                    {
                        // Pending changes are discarded before the rollback, so nothing staged in
                        // this call is saved later; a failure during cleanup is only logged.
                        _unitofWork.Reset();

                        tran.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        LogEx.LogDebug(ex2.Message);
                    }

                    // Callers receive only the original message, wrapped as a business error.
                    throw new BusinessException(ex.Message);
                }
            }
        }

        /// <summary>
        /// 保存每箱明细
        /// </summary>
        /// <param name="shippingOrder"></param>
        /// <param name="codes"></param>
        /// <param name="lineId"></param>
        public void ChangeLpnDetail(v_shipping_list shippingOrder, List<string> codes, decimal lineId)
        {
            // Adds one lpn_detail row per code, with status 30 when tied to an order line and 10
            // otherwise; it only stages inserts, and the caller commits them.
            DTO_LOGIN_USER_INFO loginModel = UserContext.GetLoginUser();

            foreach (var code in codes)
            {
                lpn_detail udf = new lpn_detail();

                udf.STATUS = lineId > 0 ? 30 : 10;

                udf.LPN_ID = " ";

                udf.CASE_ID = code;

                udf.LPN_DUDF1 = shippingOrder.SHIPPING_ORDER_ID;

                udf.LPN_DUDF2 = shippingOrder.WAYBILL_NO;

                udf.LPN_DUDF3 = shippingOrder.EXTERNAL_ORDER_ID2;

                // The line id is stored as text, and it is empty for codes not tied to a line.
                udf.LPN_DUDF4 = lineId > 0 ? lineId.ToString() : "";

                udf.GUID = Guid.NewGuid().ToString();

                udf.UPDATED_DATE = DateTime.Now;

                udf.UPDATED_BY = loginModel.UserName;

                udf.CREATED_BY = loginModel.UserName;

                udf.CREATED_DATE = DateTime.Now;

                _repo.Insert(udf);
            }
        }

        /// <summary>
        /// 检查发货单明细是否有截货原因
        /// </summary>
        /// <param name="shippingOrderId"></param>
        public List<object> GetShippingOrderReason(string shippingOrderId)
        {
            // Returns one entry per SKU whose ordered total differs from its booked SOD_UDF9
            // total, only while at least one of its lines has no BUYER_PO.
            List<object> result = new List<object>();

            var shippingOrder = _repo.GetByQuery<v_shipping_list>(a => a.SHIPPING_ORDER_ID == shippingOrderId).FirstOrDefault();

            if (shippingOrder == null)
                throw new BusinessException(C.R("未找到出库订单"));

            var shippingDetails = _repo.GetByQuery<v_shipping_detail_list>(p => p.SHIPPING_ORDER_ID == shippingOrderId);

            foreach (var detail in shippingDetails.GroupBy(n => n.SKU_ID))
            {
                string skuid = detail.Key;

                // A line with a reason already in BUYER_PO is skipped here, so a SKU drops out
                // once every one of its lines has a reason.
                var skud = shippingDetails.Where(a => a.SKU_ID == skuid && string.IsNullOrEmpty(a.BUYER_PO)).FirstOrDefault();

                var lineids = (from a in shippingDetails where a.SKU_ID == skuid select a).ToList().Select(l => l.LINE_ID).Distinct().ToList();

                var OrderQty = (from a in shippingDetails where a.SKU_ID == skuid select a).ToList().Sum(s => s.ORDER_QTY);

                // Convert.ToDecimal turns a null string into 0; for example, ordered 10 with 8
                // booked gives an entry with ORDER_QTY 10 and SOD_UDF9 8.
                decimal SodUdf9 = (from a in shippingDetails where a.SKU_ID == skuid select a).ToList().Sum(s => Convert.ToDecimal(s.SOD_UDF9));

                if (skud != null)
                {
                    if (OrderQty != SodUdf9)
                    {
                        result.Add(new
                        {
                            SHIPPING_ORDER_ID = skud.SHIPPING_ORDER_ID,

                            SKU_NAME = skud?.SKU_NAME,

                            SKU_ID = skuid,

                            ORDER_QTY = OrderQty,

                            SOD_UDF9 = SodUdf9,

                            LINE_IDS = lineids
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 保存截货原因
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="reasons"></param>
        public void ConfirmShippingOrderReason(string shippingOrderId, List<ReasonDetail> reasons)
        {
            var shippingOrder = _repo.GetByQuery<v_shipping_list>(a => a.SHIPPING_ORDER_ID == shippingOrderId).FirstOrDefault();

            if (shippingOrder == null)
                throw new BusinessException(C.R("未找到出库订单"));

            // Reads the order detail table itself, not the view, so the BUYER_PO changes below can
            // be saved.
            var shippingDetails = _repo.GetByQuery<shipping_order_detail>(p => p.SHIPPING_ORDER_ID == shippingOrderId);

            foreach (var reason in reasons)
            {
                var lists = shippingDetails.Where(a => reason.LINE_IDS.Contains(a.LINE_ID)).ToList();

                // A reason left empty leaves its lines unchanged, so those SKUs still appear in
                // GetShippingOrderReason.
                if (!string.IsNullOrEmpty(reason.REASON))
                {
                    foreach (var item in lists)
                    {
                        item.BUYER_PO = reason.REASON;

                        _repo.Update(item);
                    }
                }
            }

            // All reason updates are saved in one commit after the loop.
            _unitofWork.Commit();
        }

        /// <summary>
        /// 取得仓库
        /// </summary>
        /// <returns></returns>
        public List<DTO_WMS_WAREHOUSE_INFO> GetListWmsWareHouses()
        {
            DTO_LOGIN_USER_INFO loginModel = UserContext.GetLoginUser();

            // Returns the warehouses carried by the current login user.
            return loginModel.GetListWmsWareHouses();
        }

        /// <summary>
        /// 生成不同库的SQL
        /// </summary>
        /// <param name="whls"></param>
        /// <param name="strInvWhere"></param>
        /// <param name="strshipWhere"></param>
        public void GetavaQty(List<DTO_WMS_WAREHOUSE_INFO> whls, string strInvWhere = "", string strshipWhere = "")
        {
            // Each warehouse fills the "@_@" placeholder in every template with its database name;
            // the extra WHERE text is added only to the inventory and shipped queries.
            foreach (var whl in whls)
            {
                // The lists are only appended to here, so a second call adds a second set of
                // queries.
                invsqls.Add(invStr.Replace("@_@", whl.WH_DATABASE) + strInvWhere);

                shippedqls.Add(shippedStr.Replace("@_@", whl.WH_DATABASE) + strshipWhere);

                locsqls.Add(locStr.Replace("@_@", whl.WH_DATABASE));

                lpnsqls.Add(lpnStr.Replace("@_@", whl.WH_DATABASE));

                lpnpacksqls.Add(lpnpackqtyStr.Replace("@_@", whl.WH_DATABASE));
            }
        }

        public void excuteSQLInvList()
        {
            // Gives the number of batches of ten, rounded up: 23 queries make 3 batches of 10, 10
            // and 3.
            int lenghts = (invsqls.Count / 10) + (invsqls.Count % 10 > 0 ? 1 : 0);

            for (int i = 0; i < lenghts; i++)
            {
                var items = invsqls.Skip(i * 10).Take(10);

                // Joins a batch into one UNION ALL statement, so all templates must return the
                // same columns.
                string querySQL = string.Join(" UNION ALL ", items);

                //初始化执行任务
                Task t = ScopedTask.Run((work) =>
                {
                    LogEx.LogInfo("执行SQL:" + querySQL);

                    var invList = _repo.SqlQuery<T_wms_inventory>(querySQL);

                    listinv.AddRange(invList);
                });

                listT.Add(t);
            }
        }

        /// <summary>
        /// Works like excuteSQLInvList, for the shipped queries, and puts its rows into listship.
        /// </summary>
        public void excuteSQLSHPList()
        {
            int lenghts = (shippedqls.Count / 10) + (shippedqls.Count % 10 > 0 ? 1 : 0);

            for (int i = 0; i < lenghts; i++)
            {
                var items = shippedqls.Skip(i * 10).Take(10);

                string querySQL = string.Join(" UNION ALL ", items);

                //初始化执行任务
                Task t = ScopedTask.Run((work) =>
                {
                    LogEx.LogInfo("执行SQL:" + querySQL);

                    var invList = _repo.SqlQuery<T_wms_inventory>(querySQL);

                    // Shipped rows are read into the same inventory type used for stock rows.
                    listship.AddRange(invList);
                });

                listT.Add(t);
            }
        }

        /// <summary>
        /// Runs all location queries at once as one UNION ALL statement in the calling thread, with
        /// no batching.
        /// </summary>
        public void excuteSQLLocList()
        {
            string querySQL = string.Join(" UNION ALL ", locsqls);

            LogEx.LogInfo("执行SQL:" + querySQL);

            var locList = _repo.SqlQuery<location>(querySQL);

            listloc.AddRange(locList);
        }

        /// <summary>
        /// Runs all LPN queries as one UNION ALL statement; each query must return a single integer
        /// column.
        /// </summary>
        public void excuteSQLLPNList()
        {
            string querySQL = string.Join(" UNION ALL ", lpnsqls);

            LogEx.LogInfo("执行SQL:" + querySQL);

            var lpnList = _repo.SqlQuery<int>(querySQL);

            listlpn.AddRange(lpnList);
        }
    }
}
