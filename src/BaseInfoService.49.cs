/*
 * Handles four calls that carry customs replies for shipping orders and receipts, and reads those
 * replies back. Each method logs its raw input under a fresh id and loads the logged-in user's
 * warehouses. It narrows them to the given warehouse ids when any are given, then opens a child
 * container per warehouse so repositories and the unit of work act on that warehouse.
 * wEntryResponse and CIQDeclarationResponse parse a JSON payload, write response codes into udf
 * columns of the matching order, add operation log entries and commit. wQueryWaybillResult and
 * QueryCustomsDecResult look an order up by external order id and return those columns as JSON.
 * Exceptions reaching the outer handler are rethrown with a localized prefix plus the inner
 * message.
 */
using AutoMapper;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Helper;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Query;
using Quantum.FrameWorkCore.Query.Models;
using Quantum.FrameWorkCore.Specifications;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using static SCM.WMS7.Service.Tools.UnityTool;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region wEntryResponse 总署回执业务报文（税率分类预审报文响应返回接口）
        /// <summary>
        /// Parses data as a list of entry responses and, in each warehouse, updates the first
        /// shipping_udf row whose SO_UDF17 equals the trimmed entryCode. The returned list is only
        /// ever the empty one created below; every failure leaves the method as an exception
        /// instead.
        /// </summary>
        public List<string> wEntryResponse(string data,  List<string> whgids)
        {
            List<string> errors = new List<string>();
            try
            {
                // Log id built from the current time to ten-thousandths of a second (18 digits)
                // plus a two-digit suffix from 00 to 98, since Next's upper bound is exclusive; a
                // draw of 7 pads to "07", giving 20 characters.
                string guid = DateTime.Now.ToString("yyyyMMddHHmmssffff") + new Random().Next(0, 99).ToString().PadLeft(2, '0');
                // The log dictionary holds one list under key 0, and that list carries only the
                // formatted input line.
                var logD = new Dictionary<int, List<string>>(); var logL = new List<string>();
                int pos = 0;
                //入口参数打印
                CommonMethod.InsertLog(logL, C.R("CustomizationWebApiService_000109") + "：{0}", true, new string[] { data });
                logD.Add(pos, logL);
                //写日志记录
                WriteLogBusiness2(guid, logD);
                DTO_LOGIN_USER_INFO vuserInfo = UserContext.GetLoginUser();
                // Start from every warehouse the logged-in user can reach; whgids can only narrow
                // this set, never add to it.
                List<DTO_WMS_WAREHOUSE_INFO> laWHS = SCM.Contract.RoleManage.IService.Proxy.UserInfoServiceProxy.GetInstance().GetWmsWareHouses(vuserInfo.UserID);
                // A null or empty whgids keeps all of the user's warehouses.
                if (whgids != null && whgids.Count > 0)
                {
                    laWHS = laWHS.Where(w => whgids.Contains(w.WH_GID)).ToList();
                }
                // The same payload is parsed and applied again in every warehouse, so an entryCode
                // matching orders in two warehouses updates both.
                foreach (var la in laWHS)
                {
                    // Disposing the child container at the end of the block ends this warehouse's
                    // work context, unit of work and repositories.
                    using (var childScope = UnityTool.GetCreateChildContainer(la))
                    {
                        var wc = childScope.WorkContext as Quantum.Framework.IWmsWorkContext;
                        var unitOfWork = wc.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
                        var crudRepos = wc.Resolve<CrudRepository<shipping_udf>>();
                        var shippingOrderService = wc.Resolve<Outbound.OutboundCommonMethod>();
                        // Holds the last matched order id so the catch block can attach its
                        // failure log to that order; it stays empty if the failure comes before
                        // any match.
                        string shipping_order_id = string.Empty;
                        try
                        {
                            Wgq_InterfaceResult Wgq_Data = JsonConvert.DeserializeObject<Wgq_InterfaceResult>(data);
                            // A null result or an empty entry list throws the message key below,
                            // which the catch logs and rethrows, so such a payload stops the loop
                            // at the first warehouse.
                            if (Wgq_Data != null && Wgq_Data.wEntryResponse.Count > 0)
                            {
                                foreach (wEntryResponse item in Wgq_Data.wEntryResponse)
                                {
                                    // The entryCode is trimmed before matching but SO_UDF17 is
                                    // not. Only the first match is updated, and entries with no
                                    // match are skipped in this warehouse.
                                    var shippingorder = crudRepos.GetByQuery(s => s.SO_UDF17 == item.entryCode.Trim(), true, false).ToList();
                                    if (shippingorder != null && shippingorder.Count > 0)
                                    {
                                        shipping_order_id = shippingorder[0].SHIPPING_ORDER_ID;
                                        try
                                        {
                                            //增加出库单操作日志
                                            shippingOrderService.ShippingOrderOperationNew(shipping_order_id, string.Empty, "CustomizationWebApiService_000110", "{1}{2}", "CustomizationWebApiService_000110," + string.Format(C.R("CustomizationWebApiService_000111"), item.rspCode)
                                                , wc, unitOfWork, null, null, "SHIPPING_ORDER");

                                            // The entryID is stored in SO_UDF18 only for the
                                            // rspCode "B026"; QueryCustomsDecResult returns
                                            // SO_UDF18 as its entryID.
                                            if (item.rspCode == "B026")
                                            {
                                                shippingorder[0].SO_UDF18 = item.entryID;
                                            }
                                            // Stored as "code:message". For rspCode "B026" and
                                            // rspMsg "ok" this gives "B026:ok", which
                                            // QueryCustomsDecResult splits at the first colon back
                                            // into "B026" and "ok".
                                            shippingorder[0].SO_UDF15 = item.rspCode + ":" + item.rspMsg;
                                            crudRepos.Update(shippingorder[0]);
                                            // Committing per entry keeps earlier entries saved if
                                            // a later entry throws.
                                            unitOfWork.Commit(true);
                                            //增加出库单操作日志
                                            shippingOrderService.ShippingOrderOperationNew(shipping_order_id, string.Empty, "CustomizationWebApiService_000110"
                                             , "{1}" + string.Format("CustomizationWebApiService_000112", item.rspMsg, item.entryID),
                                                "CustomizationWebApiService_000110", wc, unitOfWork, null, null
                                                , "SHIPPING_ORDER");

                                        }
                                        catch (Exception ex)
                                        {
                                            // Passes the failure to the outer catch, which writes
                                            // the failure log for this order and rethrows.
                                            throw ex;
                                        }
                                        // Runs only after the update above has been committed, so
                                        // the "btnCustomsDec" step sees the saved SO_UDF15 and
                                        // SO_UDF18.
                                        if (item.rspCode == "B026")
                                        {
                                            // The step is run against this warehouse's converted
                                            // model for just this one order id.
                                            CommonMethod.ExecuteStep(CommonMethod.GetConvertWhModel(la), new List<string>() { shippingorder[0].SHIPPING_ORDER_ID }, "btnCustomsDec", false);
                                            //增加出库单操作日志
                                            shippingOrderService.ShippingOrderOperationNew(shipping_order_id, string.Empty, "CustomizationWebApiService_000110"
                                                 , C.R("CustomizationWebApiService_000110"),
                                                C.R(string.Format(C.R("CustomizationWebApiService_000113"), item.assBillNo))
                                                , wc, unitOfWork, null, null, "SHIPPING_ORDER");
                                        }
                                    }

                                }
                            }
                            else
                            {
                                // Raised inside the try so that the catch below still writes a
                                // failure log entry, here with an empty order id.
                                throw new Exception("CustomizationWebApiService_000114");
                            }
                        }
                        catch (Exception ex)
                        {
                            //增加出库单操作日志
                            shippingOrderService.ShippingOrderOperationNew(shipping_order_id, string.Empty, "CustomizationWebApiService_000110"
                                  , "{1}{2}" + ex.Message.ToString(),
                                "CustomizationWebApiService_000110,Outbound_000358", wc, unitOfWork, null, null
                                , "SHIPPING_ORDER");
                            // Rethrowing ends the loop over warehouses; later warehouses are not
                            // processed and the outer catch wraps the message.
                            throw ex;
                        }
                        // The final commit saves log entries written after the last per-entry
                        // commit, such as the log after the customs step.
                        unitOfWork.Commit(true);

                    }
                }
            }
            catch (Exception ex)
            {
                // Only the localized prefix and the inner message reach the caller; the inner
                // exception object is not attached.
                throw new Exception(C.R("CustomizationWebApiService_000108") + ex.Message.ToString());
            }
            return errors;
        }

        #endregion

        #region CIQDeclarationResponse 国检出区核放单、通关无纸化放行指令回调
        /// <summary>
        /// Handles a callback keyed by transNo. For apprType "RQSM" it updates the receipt whose
        /// R_UDF20 matches, and for "CQHX" the shipping order whose SO_UDF20 matches. It returns a
        /// JSON reply with rtnCode "000000" on success or "000003" on a failure inside a warehouse.
        /// It returns an empty string when nothing matches or apprType is neither value.
        /// </summary>
        public string CIQDeclarationResponse(string data, List<string> whgids)
        {
            // Each warehouse that produces a reply overwrites this value, so the last such
            // warehouse decides what is returned.
            string sendStr = string.Empty;
            try
            {
                string guid = DateTime.Now.ToString("yyyyMMddHHmmssffff") + new Random().Next(0, 99).ToString().PadLeft(2, '0');
                var logD = new Dictionary<int, List<string>>(); var logL = new List<string>();
                int pos = 0;
                //入口参数打印
                CommonMethod.InsertLog(logL, C.R("CustomizationWebApiService_000120") + "：{0}", true, new string[] { data });
                logD.Add(pos, logL);
                //写日志记录
                WriteLogBusiness2(guid, logD);
                DTO_LOGIN_USER_INFO vuserInfo = UserContext.GetLoginUser();
                List<DTO_WMS_WAREHOUSE_INFO> laWHS = SCM.Contract.RoleManage.IService.Proxy.UserInfoServiceProxy.GetInstance().GetWmsWareHouses(vuserInfo.UserID);
                if (whgids != null && whgids.Count > 0)
                {
                    laWHS = laWHS.Where(w => whgids.Contains(w.WH_GID)).ToList();
                }
                foreach (var la in laWHS)
                {
                    using (var childScope = UnityTool.GetCreateChildContainer(la))
                    {
                        var wc = childScope.WorkContext as Quantum.Framework.IWmsWorkContext;
                        var unitOfWork = wc.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
                        var crudReceiptRepos = wc.Resolve<CrudRepository<receipt>>();
                        var crudReceiptUdfRepos = wc.Resolve<CrudRepository<receipt_udf>>();
                        var crudShippingOrderRepos = wc.Resolve<CrudRepository<shipping_order>>();
                        var crudShippingUdfRepos = wc.Resolve<CrudRepository<shipping_udf>>();
                        
                        var inboundService = wc.Resolve<Inbound.InboundCommonMethod>();
                        var shippingOrderService = wc.Resolve<Outbound.OutboundCommonMethod>();

                        // transNo and apprType are copied here only once an apprType matches; a
                        // failure before that, such as unparsable JSON, yields a failure reply
                        // with both empty.
                        string sendTransNo= "";
                        string sendApprType= "";
                        string receipt_id = "";
                        string shipping_order_id = "";

                        // Failures inside this try become a failure reply instead of an exception,
                        // so the loop goes on to the next warehouse.
                        try
                        {
                            CIQ_InterfaceResult resData = JsonConvert.DeserializeObject<CIQ_InterfaceResult>(data);

                            // A null payload or a blank transNo does nothing in this warehouse and
                            // leaves the reply unchanged.
                            if (resData != null && !string.IsNullOrWhiteSpace(resData.transNo))
                            {
                                if (resData.apprType == "RQSM")
                                {
                                    sendTransNo = resData.transNo;
                                    sendApprType = resData.apprType;
                                    // Only the first receipt_udf row with this transNo is used.
                                    var receiptUdf = crudReceiptUdfRepos.GetByQuery(s => s.R_UDF20 == resData.transNo, true, false).ToList();
                                    if (receiptUdf != null && receiptUdf.Count > 0)
                                    {
                                        receipt_id = receiptUdf[0].RECEIPT_ID;
                                        //增加入库单操作日志
                                        inboundService.ReceiptOperationNew(receipt_id, "CustomizationWebApiService_000121", "CustomizationWebApiService_000120", string.Empty, string.Format(C.R("CustomizationWebApiService_000122"), resData.apprType, resData.transNo)
                                           , wc, unitOfWork, null);

                                        // The receipt and its udf row are both fetched by the id
                                        // taken from the matched udf row.
                                        receipt receipt = crudReceiptRepos.GetByID(receipt_id);

                                        // Only apprRtn "21" sets the sync flag; other values leave
                                        // the receipt row untouched while the udf columns below
                                        // are still overwritten.
                                        if (resData.apprRtn == "21")
                                        {
                                            receipt.IS_EDI_SYNC_FLG = "Y";
                                            receipt.UPDATED_DATE = DateTime.Now;
                                            crudReceiptRepos.Update(receipt);
                                        }

                                        receipt_udf receiptUd = crudReceiptUdfRepos.GetByID(receipt_id);
                                        // R_UDF12 and R_UDF13 are overwritten on every callback,
                                        // so they always hold the latest apprRtn and apprAdvice.
                                        receiptUd.R_UDF12 = resData.apprRtn;
                                        receiptUd.R_UDF13 = resData.apprAdvice;
                                        crudReceiptUdfRepos.Update(receiptUd);
                                       
                                        //增加入库单操作日志
                                        inboundService.ReceiptOperationNew(receipt_id, "CustomizationWebApiService_000121", "CustomizationWebApiService_000120", string.Empty, string.Format(C.R("CustomizationWebApiService_000123"), resData.apprRtn, resData.apprAdvice)
                                              , wc, unitOfWork, null);

                                        // One commit saves the receipt, its udf row and the two
                                        // log entries written so far.
                                        unitOfWork.Commit(true);

                                        // Success reply echoing the request's transNo and
                                        // apprType, stamped with the current time as
                                        // yyyyMMddHHmmss.
                                        var returnData = new CQIAipResult()
                                        {
                                            transNo = resData.transNo,
                                            apprType = resData.apprType,
                                            recvTime = DateTime.Now.ToString("yyyyMMddHHmmss"),
                                            rtnCode = "000000",
                                            rtnDesc = C.R("CustomizationWebApiService_000124"),
                                            spt1 = "",
                                            spt2 = "",
                                            spt3 = "",
                                        };
                                        sendStr = JsonConvert.JsonSerializer(returnData);

                                        //增加入库单操作日志
                                        inboundService.ReceiptOperationNew(receipt_id, "CustomizationWebApiService_000121", "CustomizationWebApiService_000120", string.Empty, "CustomizationWebApiService_000125"
                                             , wc, unitOfWork, null);

                                    }
                                }
                                // This is a separate if, not an else-if, but apprType can equal
                                // only one of the two values, so at most one branch runs.
                                if (resData.apprType == "CQHX")
                                {
                                    sendTransNo = resData.transNo;
                                    sendApprType = resData.apprType;
                                    // Only the first shipping_udf row whose SO_UDF20 equals the
                                    // transNo is used.
                                    var shippingorder = crudShippingUdfRepos.GetByQuery(s => s.SO_UDF20 == resData.transNo, true, false).ToList();
                                    if (shippingorder != null && shippingorder.Count > 0)
                                    {
                                        shipping_order_id = shippingorder[0].SHIPPING_ORDER_ID;
                                        //增加出库单操作日志
                                        shippingOrderService.ShippingOrderOperationNew(shipping_order_id, string.Empty, "CustomizationWebApiService_000121"
                                            , "{1}{2}", "CustomizationWebApiService_000120," + string.Format(C.R("CustomizationWebApiService_000122"), resData.apprType, resData.transNo)
                                            , wc, unitOfWork, null, null, "SHIPPING_ORDER");

                                        shipping_order shipping = crudShippingOrderRepos.GetByID(shipping_order_id);

                                        // Only apprRtn "31" sets the order's sync flag; other
                                        // values still overwrite SO_UDF12 and SO_UDF13 below.
                                        if (resData.apprRtn == "31")
                                        {
                                            shipping.IS_EDI_SYNC = "Y";
                                            shipping.UPDATED_DATE = DateTime.Now;
                                            crudShippingOrderRepos.Update(shipping);
                                        }

                                        // The udf row is fetched by the order id taken from the
                                        // first match.
                                        shipping_udf shippingUdf = crudShippingUdfRepos.GetByID(shipping_order_id);
                                        shippingUdf.SO_UDF12 = resData.apprRtn;
                                        shippingUdf.SO_UDF13 = resData.apprAdvice;
                                        crudShippingUdfRepos.Update(shippingUdf);
                                        //增加出库单操作日志
                                        shippingOrderService.ShippingOrderOperationNew(shipping_order_id, string.Empty, "CustomizationWebApiService_000121"
                                            , "{1}{2}", "CustomizationWebApiService_000120," + string.Format(C.R("CustomizationWebApiService_000123"), resData.apprRtn, resData.apprAdvice)
                                            , wc, unitOfWork, null, null, "SHIPPING_ORDER");

                                        // One commit saves the order, its udf row and the two log
                                        // entries written so far.
                                        unitOfWork.Commit(true);

                                        var returnData = new CQIAipResult()
                                        {
                                            transNo = resData.transNo,
                                            apprType = resData.apprType,
                                            recvTime = DateTime.Now.ToString("yyyyMMddHHmmss"),
                                            rtnCode = "000000",
                                            rtnDesc = C.R("CustomizationWebApiService_000124"),
                                            spt1 = "",
                                            spt2 = "",
                                            spt3 = "",
                                        };
                                        sendStr = JsonConvert.JsonSerializer(returnData);

                                        //增加出库单操作日志
                                        shippingOrderService.ShippingOrderOperationNew(shipping_order_id, string.Empty, "CustomizationWebApiService_000121"
                                            , "{1}{2}", "CustomizationWebApiService_000120,CustomizationWebApiService_000125"
                                            , wc, unitOfWork, null, null, "SHIPPING_ORDER");
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Failure reply. Unlike wEntryResponse, the error is not rethrown and
                            // no failure log is written to the order.
                            var returnData = new CQIAipResult()
                            {
                                transNo = sendTransNo,
                                apprType = sendApprType,
                                recvTime = DateTime.Now.ToString("yyyyMMddHHmmss"),
                                rtnCode = "000003",
                                rtnDesc = C.R("CustomizationWebApiService_000126"),
                                spt1 = "",
                                spt2 = "",
                                spt3 = "",
                            };
                            sendStr = JsonConvert.JsonSerializer(returnData);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only by failures outside the per-warehouse try, such as logging, the
                // user's warehouse lookup or creating a child container.
                throw new Exception(C.R("CustomizationWebApiService_000108") + ex.Message.ToString());
            }
            return sendStr;
        }
        #endregion

        #region wQueryWaybillResult  UDC物流单报文查询业务接口
        /// <summary>
        /// Treats data as an external order id and returns the shipping order's SO_UDF14 split into
        /// rspCode and rspMsg, with SO_UDF19 as clearanceTime. A reply with empty rspCode and
        /// rspMsg is returned when nothing usable is found.
        /// </summary>
        public string wQueryWaybillResult(string data, List<string> whgids)
        {
            string sendStr = string.Empty;
            try
            {
                string guid = DateTime.Now.ToString("yyyyMMddHHmmssffff") + new Random().Next(0, 99).ToString().PadLeft(2, '0');
                var logD = new Dictionary<int, List<string>>(); var logL = new List<string>();
                int pos = 0;
                //入口参数打印
                CommonMethod.InsertLog(logL, C.R("CustomizationWebApiService_000127") + "：{0}", true, new string[] { data });
                logD.Add(pos, logL);
                //写日志记录
                WriteLogBusiness2(guid, logD);
                DTO_LOGIN_USER_INFO vuserInfo = UserContext.GetLoginUser();
                List<DTO_WMS_WAREHOUSE_INFO> laWHS = SCM.Contract.RoleManage.IService.Proxy.UserInfoServiceProxy.GetInstance().GetWmsWareHouses(vuserInfo.UserID);
                if (whgids != null && whgids.Count > 0)
                {
                    laWHS = laWHS.Where(w => whgids.Contains(w.WH_GID)).ToList();
                }
                foreach (var la in laWHS)
                {
                    using (var childScope = UnityTool.GetCreateChildContainer(la))
                    {
                        // Repositories are resolved straight from the child container; this method
                        // writes nothing, so no unit of work is needed.
                        var crudRepos = childScope.Resolve<CrudRepository<shipping_order>>();
                        var crudShippingUdfRepos = childScope.Resolve<CrudRepository<shipping_udf>>();
                        // An empty or null data skips the lookup, and the empty reply is set
                        // below.
                        if (!string.IsNullOrEmpty(data))
                        {
                            // Only the first order with this exact external order id is used.
                            var shippingorder = crudRepos.GetByQuery(s => s.EXTERNAL_ORDER_ID == data, true, false).ToList();
                            if (shippingorder != null && shippingorder.Count > 0)
                            {
                                string shipping_order_id = shippingorder[0].SHIPPING_ORDER_ID;

                                var shippingudf = crudShippingUdfRepos.GetByQuery(s => s.SHIPPING_ORDER_ID == shipping_order_id, true, false).ToList();

                                // A missing udf row or a null SO_UDF14 sends the empty reply. The value
                                // must hold a colon after at least one character. For ":x",
                                // IndexOf returns 0 and the empty reply is sent.
                                if (shippingudf.Count > 0 && shippingudf[0].SO_UDF14 != null && shippingudf[0].SO_UDF14.IndexOf(':') > 0)
                                {
                                    var returnData = shippingudf[0].SO_UDF14;
                                    // Only the text before the first colon becomes rspCode, and
                                    // the Substring below keeps everything after it;
                                    // "E01:late:again" gives rspCode "E01" and rspMsg
                                    // "late:again".
                                    var rspCode = returnData.Split(':')[0];

                                    sendStr = JsonConvert.JsonSerializer(new Udc_InterfaceResult() { rspCode = rspCode, clearanceTime = shippingudf[0].SO_UDF19, rspMsg = returnData.Substring(returnData.IndexOf(':') + 1, returnData.Length - returnData.IndexOf(':') - 1) });
                                }
                            }
                        }
                        // After one warehouse this value is never empty, so a later warehouse
                        // without a match keeps the earlier reply, while a later warehouse with a
                        // match overwrites it. With no warehouses at all, an empty string is
                        // returned.
                        if (string.IsNullOrEmpty(sendStr))
                        {
                            sendStr = JsonConvert.JsonSerializer(new Udc_InterfaceResult() { rspCode = "", rspMsg = "" });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Wraps any failure with the same localized prefix that the other methods use.
                throw new Exception(C.R("CustomizationWebApiService_000108") + ex.Message.ToString());
            }
            return sendStr;
        }
        #endregion

        #region QueryCustomsDecResult 报关结果查询业务接口
        /// <summary>
        /// Treats data as an external order id and returns the SO_UDF15 written by wEntryResponse,
        /// split into rspCode and rspMsg. SO_UDF20 is returned as clearanceTime and SO_UDF18 as
        /// entryID.
        /// </summary>
        public string QueryCustomsDecResult(string data, List<string> whgids)
        {
            string sendStr = string.Empty;
            try
            {
                string guid = DateTime.Now.ToString("yyyyMMddHHmmssffff") + new Random().Next(0, 99).ToString().PadLeft(2, '0');
                var logD = new Dictionary<int, List<string>>(); var logL = new List<string>();
                int pos = 0;
                //入口参数打印
                CommonMethod.InsertLog(logL, C.R("CustomizationWebApiService_000128") + "：{0}", true, new string[] { data });
                logD.Add(pos, logL);
                //写日志记录
                WriteLogBusiness2(guid, logD);
                DTO_LOGIN_USER_INFO vuserInfo = UserContext.GetLoginUser();
                List<DTO_WMS_WAREHOUSE_INFO> laWHS = SCM.Contract.RoleManage.IService.Proxy.UserInfoServiceProxy.GetInstance().GetWmsWareHouses(vuserInfo.UserID);
                if (whgids != null && whgids.Count > 0)
                {
                    laWHS = laWHS.Where(w => whgids.Contains(w.WH_GID)).ToList();
                }
                foreach (var la in laWHS)
                {
                    using (var childScope = UnityTool.GetCreateChildContainer(la))
                    {
                        var crudRepos = childScope.Resolve<CrudRepository<shipping_order>>();
                        var crudShippingUdfRepos = childScope.Resolve<CrudRepository<shipping_udf>>();
                        if (!string.IsNullOrEmpty(data))
                        {
                            var shippingorder = crudRepos.GetByQuery(s => s.EXTERNAL_ORDER_ID == data, true, false).ToList();
                            if (shippingorder != null && shippingorder.Count > 0)
                            {
                                string shipping_order_id = shippingorder[0].SHIPPING_ORDER_ID;

                                // FirstOrDefault gives null when no udf row exists, and the check
                                // below then leaves the empty reply.
                                var shippingudf = crudShippingUdfRepos.GetByQuery(s => s.SHIPPING_ORDER_ID == shipping_order_id, true, false).FirstOrDefault();

                                // Requires a colon after at least one character. "B026:ok" gives
                                // rspCode "B026" and rspMsg "ok", and "B026:" gives an empty
                                // rspMsg.
                                if (shippingudf != null && shippingudf.SO_UDF15 != null && shippingudf.SO_UDF15.IndexOf(':') > 0)
                                {
                                    var returnData = shippingudf.SO_UDF15;
                                    var rspCode = returnData.Split(':')[0];

                                    // entryID is null in the reply unless wEntryResponse stored
                                    // one for rspCode "B026".
                                    sendStr = JsonConvert.JsonSerializer(new Udc_InterfaceResult() { rspCode = rspCode, clearanceTime = shippingudf.SO_UDF20, rspMsg = returnData.Substring(returnData.IndexOf(':') + 1, returnData.Length - returnData.IndexOf(':') - 1), entryID = shippingudf.SO_UDF18 });
                                }
                            }
                        }
                        // As in wQueryWaybillResult, the last warehouse with a usable udf row
                        // decides the reply; otherwise the empty reply is kept.
                        if (string.IsNullOrEmpty(sendStr))
                        {
                            sendStr = JsonConvert.JsonSerializer(new Udc_InterfaceResult() { rspCode = "", rspMsg = "" });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Wraps any failure with the same localized prefix that the other methods use.
                throw new Exception(C.R("CustomizationWebApiService_000108") + ex.Message.ToString());
            }
            return sendStr;
        }
        #endregion
    }
}
