/*
 * Runs two warehouse jobs: pre-distribution of receiving lines against matching shipping lines,
 * and handling of customs pre-receipt waybill responses that update shipping orders. PreDistribute
 * loads shipping lines by buyer PO and each owner's distribute rule. It then works receipt by
 * receipt in its own database transaction, batching the distribution and flag updates as SQL.
 * wWaybillResponse logs the raw payload through WriteLogBusiness2 before any parsing. It then
 * walks the user's warehouses, each in its own child container and unit of work, writing response
 * codes onto the matching shipping orders.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Text;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.IService;
using System.Transactions;
using Quantum.Framework;
using Quantum.Framework.Parameter;
using Quantum.Framework.WorkContextCore;
using Quantum.Utils;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.ObjectAssembly;
using SCM.WMS7.DTO.Common;
using Quantum.FrameWorkCore.ObjectAssembly;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.DicInfo;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.DTO.QueryInfo;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;


using Quantum.Framework.RESTService.NetCore;
using System.Linq;
using SCM.Contract.Configration.IService.Proxy;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO;
using SCM.Contract.RoleManage.IService.Proxy;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.WebUI.API;
using Quantum.FrameWorkCore.JsonEx;
using Microsoft.EntityFrameworkCore;


namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 预分货：按收货明细直接调用分货，保存分货量.
        /// 返回每张收货单的分货结果
        /// </summary>
        /// <param name="details"></param>
        /// <returns></returns>
        public List<SyncResult> PreDistribute(List<VPalletizedDetailListQueryDTO> details)
        {
            List<SyncResult> rt = new List<SyncResult>();
            var _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var svcDist = unity.Resolve<InvDistributeService>();
            // Receipt lines are tied to shipping lines only by matching EXTERNAL_RECEIPT_ID
            // against BUYER_PO, so these PO lists drive every later lookup.
            var buyerPOs = details.Select(s => s.EXTERNAL_RECEIPT_ID).Distinct().ToList();
            var ownerids = details.Select(s => s.OWNER_ID).Distinct().ToList();

            var soDetails = WmsAutoMapper.Mapper.Map<List<SCM.WMS7.Model.Models.v_shipping_detail_list>,List<ShippingOrderDetailQueryDTO>>(_unitofWork.DataContext.v_shipping_detail_list.AsNoTracking().Where(q => buyerPOs.Contains(q.BUYER_PO)).ToList());
            // With no matching shipping lines the caller gets an empty list, not one failure entry
            // per receipt.
            if (soDetails.Count == 0)
            {
                return rt;
            }


            var owners = _unitofWork.DataContext.owners.AsNoTracking().Where(q => ownerids.Contains(q.OWNER_ID)).ToList();
            var disributeRuleids = owners.Select(s => s.DISTRIBUTE_RULE_ID).Distinct().ToList();
            var DistributeRules = _unitofWork.DataContext.distribute_rule.AsNoTracking().Where(q => disributeRuleids.Contains(q.DISTRIBUTE_RULE_ID)).ToList();
            // The value is null when an owner's DISTRIBUTE_RULE_ID has no distribute_rule row, and
            // that null is what Initialize receives.
            var ownerXdisributes = owners.ToDictionary(k => k.OWNER_ID, v => DistributeRules.FirstOrDefault(f => f.DISTRIBUTE_RULE_ID == v.DISTRIBUTE_RULE_ID));

            var dm = details.Select(s => s.RECEIPT_ID).Distinct().ToList();
            // Converts expected quantities to base units in place, once for all receipts:
            // EXPECTED_QTY 3 with PACK_QTY 12 becomes 36, and the caller's DTOs keep the scaled
            // value after return.
            details.ForEach(f => { f.EXPECTED_QTY = f.EXPECTED_QTY * f.PACK_QTY; });
            // Each receipt gets its own transaction and one SyncResult, so a failure rolls back
            // only that receipt and later receipts still run. Results follow the order of distinct
            // RECEIPT_IDs and carry no receipt id themselves.
            foreach (var item in dm)
            {
                var ds = details.Where(w => w.RECEIPT_ID == item).ToList();
                var nowbuyerPOs = ds.Select(s => s.EXTERNAL_RECEIPT_ID).Distinct().ToList();

                // Groups every shipping line for this receipt's buyer POs by owner and SKU; each
                // group is distributed separately.
                var dnow = soDetails.Where(w => nowbuyerPOs.Contains(w.BUYER_PO)).GroupBy(n => new { n.OWNER_ID, n.SKU_ID });
                using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        // Collects the SQL from every group so it runs as one batch inside this
                        // receipt's transaction, after all groups are calculated.
                        var ExecSql = new StringBuilder();
                        foreach (var item1 in dnow)
                        {
                            var ds2 = ds.Where(w => w.OWNER_ID == item1.Key.OWNER_ID && w.SKU_ID == item1.Key.SKU_ID).ToList();
                            // Lines whose RD_UDF9 is "C" in any case are left out of the quantity
                            // but are still flagged RD_UDF8 below. Lines of 36 and 24 with the
                            // second marked "c" give eqty 36.
                            var eqty = ds2.Where(n => !"C".Equals(n.RD_UDF9, StringComparison.OrdinalIgnoreCase)).Sum(s => s.EXPECTED_QTY);
                            // A group is skipped, with no distribution and no RD_UDF8 flag, when
                            // received exceeds ordered: eqty 40 against orders 15+20=35 is
                            // skipped. A shipping group with no matching receipt lines gives eqty
                            // 0 and still runs.
                            if (eqty > item1.Sum(s => s.ORDER_QTY))
                                continue;

                            // The rule is looked up by this group's owner, item1.Key.OWNER_ID.
                            // If that owner is missing from the owners table, the dictionary
                            // lookup throws and this receipt rolls back.
                            svcDist.Initialize(item1.ToList(), ownerXdisributes[item1.Key.OWNER_ID], null);

                            // 计算分货
                            svcDist.CalcDistributeQty(eqty.GetValueOrDefault());

                            // 保存分货量到明细UDF
                            svcDist.RecordDistributeQtyToUdf(10, ExecSql);

                            // Marks every receipt line of this owner and SKU as distributed by
                            // appending an update to the batch rather than executing it now.
                            ds2.ForEach(f =>
                            {
                                CommonMethod.ExecuteUpdateSqlCommand(_unitofWork,
                                                            "RECEIPT_DETAIL_UDF"
                                                            , new Dictionary<string, object>() { { "RD_UDF8", "Y" } }
                                                            , new Dictionary<string, object>
                                                            {
                                                                { "RECEIPT_ID", f.RECEIPT_ID },
                                                                { "LINE_ID", f.LINE_ID },
                                                            }, ExecSql);
                            });
                        }

                        // The batch runs only when some group produced SQL.
                        if (ExecSql.Length > 0)
                            _unitofWork.DataContext.Database.ExecuteSqlRaw(ExecSql.ToString());

                        // The unit of work saves on the same DataContext whose transaction is
                        // open, so its changes and the batch SQL commit or roll back together.
                        _unitofWork.Commit();
                        tran.Commit();
                        rt.Add(new SyncResult() { IS_OK = "Y" });
                    }
                    catch (Exception ex)
                    {
                        // Rolling back discards both the batch and the saved changes for this
                        // receipt only; the error text is recorded and the loop moves on.
                        tran.Rollback();
                        rt.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message });
                    }
                }
            }
            return rt;
        }

        /// <summary>
        ///  .net写日志
        /// </summary>
        /// <param name="logid"></param>
        /// <param name="dicLogBusinessList">关键日志：key=0：Error等级,key=1：Success等级,key=2：Info等级</param>
        private void WriteLogBusiness2(string logid, Dictionary<int, List<string>> dicLogBusinessList)
        {
            // The write is handed to MultiTaskFactory.RunTask, which passes the entries to
            // LogBusiness2 along with the current login and session id.
            MultiTaskFactory.RunTask(() =>
            {
                CommonMethod.LogBusiness2(logid, dicLogBusinessList, UserContext.GetLoginUser(), UserContext.GetUserSessionID());
            });
        }


        /// <summary>
        /// 海关预入库订阅
        /// </summary>
        /// <param name="data"></param>
        public List<string> wWaybillResponse(string data,List<string> whgids)
        {
            List<string> rt = new List<string>();
            try
            {
                // The id is an 18-digit timestamp down to ten-thousandths of a second, plus a
                // two-digit random suffix from 00 to 98.
                string LogId = DateTime.Now.ToString("yyyyMMddHHmmssffff") + new Random().Next(0, 99).ToString().PadLeft(2, '0');
                var dicLogBusinessList = new Dictionary<int, List<string>>();
                var logList = new List<string>();
                var eventLevel = 0;
                // The raw payload is logged under key 0 before any parsing, so even data that
                // later fails to deserialize is recorded.
                CommonMethod.InsertLog(logList, C.R("CustomizationWebApiService_000102") + "：{0}", true, data);
                dicLogBusinessList.Add(eventLevel, logList);
                WriteLogBusiness2(LogId, dicLogBusinessList);

                var login = UserContext.GetLoginUser();
                // A non-empty whgids narrows the user's warehouses to those WH_GIDs; null or empty
                // keeps them all.
                var whs = UserInfoServiceProxy.GetInstance().GetWmsWareHouses(login.UserID);
                if (whgids != null && whgids.Count > 0)
                {
                    whs = whs.Where(w => whgids.Contains(w.WH_GID)).ToList();
                }
                bool isok = false;
                foreach(var whInfo in whs)
                {
                    // Each warehouse resolves its services and unit of work from its own child
                    // scope. Commits made for earlier warehouses stay in place if a later one
                    // throws.
                    using (var scope = UnityTool.GetCreateChildContainer(whInfo))
                    {      //循环开启新的的产生作用域
                        var unity = scope.WorkContext as IWmsWorkContext;
                        var _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>(); //循环内解析工作单元
                        var svcShippingOrder = unity.Resolve<CrudRepository<SCM.WMS7.Model.Models.shipping_order>>();
                        var svcShippingUdf = unity.Resolve<CrudRepository<SCM.WMS7.Model.Models.shipping_udf>>();
                        var svcTransport = unity.Resolve<CrudRepository<SCM.WMS7.Model.Models.shipping_transport>>();
                        var common = unity.Resolve<OutboundCommonMethod>();
                        var soid = string.Empty;
                        try
                        {
                            // The payload is deserialized again for each warehouse. Each one sees
                            // the same items and matches them against its own shipping orders.
                            var data1 = JsonConvert.DeserializeObject<WaybillResponse>(data);

                            if (data1 == null || data1.wLogisticsPreResponse.Count <= 0)
                                throw new Exception("CustomizationWebApiService_000105");

                            foreach (var item in data1.wLogisticsPreResponse)
                            {
                                // orderNo is trimmed and matched against SO_ID; items with no
                                // matching order in this warehouse are skipped silently.
                                var shinpOrder = svcShippingOrder.GetByQuery(s => s.SO_ID == item.orderNo.Trim()).FirstOrDefault();
                                if (shinpOrder == null)
                                    continue;

                                var transport = svcTransport.GetByQuery(s => s.SHIPPING_ORDER_ID == shinpOrder.SHIPPING_ORDER_ID).FirstOrDefault();
                                var udf = svcShippingUdf.GetByQuery(s => s.SHIPPING_ORDER_ID == shinpOrder.SHIPPING_ORDER_ID).FirstOrDefault();
                                soid = shinpOrder.SHIPPING_ORDER_ID;
                                try
                                {
                                    // SHIP_NAME holds the last response code, and once it is "3"
                                    // the order is no longer updated. Code "1", msg "ok", ebcCode
                                    // "E1", orderNo "SO1" gives SO_UDF14 "1:ok|E1|SO1".
                                    if (string.IsNullOrEmpty(transport.SHIP_NAME) || transport.SHIP_NAME.Trim() != "3")
                                    {
                                        common.ShippingOrderOperationNew(soid, string.Empty, "CustomizationWebApiService_000102", "{1}" + string.Format("CustomizationWebApiService_000103", item.code, item.msg), "CustomizationWebApiService_000102", unity, _unitofWork);
                                        udf.SO_UDF14 = item.code + ":" + item.msg + "|" + item.ebcCode + "|" + item.orderNo;
                                        svcShippingUdf.Update(udf);
                                        transport.SHIP_NAME = item.code;
                                        svcTransport.Update(transport);
                                        // isok becomes true only when at least one order in some
                                        // warehouse was actually updated.
                                        isok = true;
                                        _unitofWork.Commit();
                                    }
                                }
                                catch (Exception)
                                {
                                    throw;
                                }
                                // This check sits outside the SHIP_NAME test. A code of "3"
                                // therefore runs the btnWaybillDec step and writes a second
                                // operation log whether or not the order was updated above.
                                if (item.code == "3")
                                {
                                    CommonMethod.ExecuteStep(CommonMethod.GetConvertWhModel(whInfo), new List<string>() { transport.SHIPPING_ORDER_ID }, "btnWaybillDec");
                                    common.ShippingOrderOperationNew(soid, string.Empty, "CustomizationWebApiService_000102", "{1}" + string.Format("logisticCode:{0}", soid), "CustomizationWebApiService_000174", unity, _unitofWork);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            //出貨單反錯訊息
                            common.ShippingOrderOperationNew(soid, string.Empty, "CustomizationWebApiService_000102", "{1}" + string.Format(C.R("CustomizationWebApiService_000106"), ex.Message.ToString()), "CustomizationWebApiService_000102", unity, _unitofWork);
                            // The operation log goes against the last matched order, or an empty
                            // id if the failure came before any match. The rethrow stops the
                            // remaining warehouses and skips the commit below.
                            throw ex;
                        }
                        // Saves the operation logs written by the code "3" branch after this
                        // warehouse's last commit.
                        _unitofWork.Commit();
                    }
                }

                // Raised when no warehouse updated any order; the message lists the requested
                // WH_GIDs, or nothing when whgids is null.
                if (!isok)
                {
                    throw new Exception(string.Format(C.R("CustomizationWebApiService_000107"), string.Join(";", (whgids ?? new List<string>()).ToArray())));
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the no-update case, is rethrown with this prefix added
                // to its message; the original exception is not attached as inner.
                throw new Exception(C.R("CustomizationWebApiService_000108") + ex.Message.ToString());
            }

            return rt;
        }


    }
}
