/*
 * Receives the lines of one inbound receipt that are picked out by a source LPN or by one or more
 * case IDs, and returns an empty string on success or an error text. The method first validates
 * the request and the receipt, then selects the detail lines, preloads the owner's SKU caches and
 * settings, and inside one transaction builds a history row per pallet row or per open line. Each
 * history row goes through ReceivingRuleCheck and ExecuteReceiving. After the commit it updates
 * the receipt status, may create QC or putaway work, and reports the received total through the
 * ref qty.
 */
using SCM.RoleManage.DTO;
using AutoMapper;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Serial;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.RoleManage;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Excel;
using SCM.WMS7.DTO.Model;
using SCM.WMS7.DTO.MultiWarehouse;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.PETabletStation;
using SCM.WMS7.DTO.PETabletStation.PutawayDTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Adjustment;
using SCM.WMS7.Service.BasicData;
using SCM.WMS7.Service.Cache;
using SCM.WMS7.Service.CodeRule;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EncryData;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Job.Shared;
using SCM.WMS7.Service.JobLog;
using SCM.WMS7.Service.Mobile;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.PE;
using SCM.WMS7.Service.PE.PutawayDao;
using SCM.WMS7.Service.PE.ReceivingDao;
using SCM.WMS7.Service.RF;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WmInterface;
using SCM.WMS7.Service.WorkFlow;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 入库基础服务
    /// </summary>
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        /// <summary>
        /// 按箱号或LPN回单收货
        /// </summary>
        /// <returns>错误信息，成功时为空</returns>
        public string ReceivingForLPNOrCase(string asnid, string fromskuid, string fromcaseid, string fromlpnid, LotAttributeDTO skulot, string tolpnid, string tocaseid, string tolocid, ref decimal qty, IWmsWorkContext unity, WHConfigQueryDTO wh = null, bool isCheckPreQc = true, string ReceivingTime = null)
        {
            // Start time shared by every timing log below, so each logged value is the elapsed
            // time since entry, not the time of a single step.
            DateTime now = DateTime.Now;
            string backvalue = string.Empty;
            string operationType = string.Empty;
            UnitOfWork<scmwmsContext> uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            CrudRepositoryBase baseRepository = unity.Resolve<CrudRepositoryBase>();
            var inboundFunction = unity.Resolve<SCM.WMS7.Service.Inbound.InboundFunction>();
            var inboundCommonMethod = unity.Resolve<SCM.WMS7.Service.Inbound.InboundCommonMethod>();

            // At least one source key is required; this guarantees that one of the LPN or case
            // branches below always sets operationType.
            if (string.IsNullOrEmpty(fromcaseid) && string.IsNullOrEmpty(fromlpnid))
            {
                return C.R("InboundInfoService_000240");//请输入箱号或LPN
            }
            if (!string.IsNullOrEmpty(tolocid))
            {
                // The target location is converted to its stored form once, before it is copied
                // onto the history rows.
                tolocid = CommonMethod.CoventLoc2DbValue(tolocid, unity);
            }
            CacheReceiptInfo cr = unity.Resolve<CacheReceiptInfo>();
            // Loads the receipt and its related data into the cache by ID; Receipt stays null when
            // no receipt matches.
            cr.Set(asnid);
            var receipt = cr.Receipt;
            if (receipt == null)
            {
                return C.R("InboundInfoService_000020");
            }
            // Status checks on the whole receipt; isCheckPreQc is passed through so the pre-QC
            // step can be waived here as well as in ExecuteReceiving.
            backvalue = inboundCommonMethod.ReceiptStatusValidateNew(cr, isCheckPreQc, true);
            if (!string.IsNullOrEmpty(backvalue))
            {
                return backvalue;
            }
            List<SCM.WMS7.Model.Models.receipt_detail_lpn> asnPalletList = null;
            // Base filter on receipt_detail by receipt ID; each branch below adds a LINE_ID,
            // LPN_ID or CASE_ID condition to it.
            DefaultLambdaExpression<receipt_detail> dexpression = new DefaultLambdaExpression<receipt_detail>(w => w.RECEIPT_ID == asnid);
            // Palletized receipts are matched through their receipt_detail_lpn rows, and those
            // rows drive the receiving loop; other receipts filter the detail lines directly.
            if (cr.Process.IS_RECEIPT_PALLETIZED == CoreConst.Y)
            {
                var palletq = baseRepository.GetQueryableByQuery<receipt_detail_lpn>(q => q.RECEIPT_ID == asnid);
                if (!string.IsNullOrEmpty(fromlpnid))
                {
                    asnPalletList = palletq.Where(w => w.LPN_ID == fromlpnid).OrderBy(o => o.RECEIPT_LINE_ID).ThenBy(o => o.LINE_ID).ToList();
                    operationType = "InboundInfoService_000232";
                }
                else if (!string.IsNullOrEmpty(fromcaseid))
                {
                    // A comma list with empty entries removed, so "C1,,C2," gives the two case IDs
                    // C1 and C2.
                    string[] caseidList = fromcaseid.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    asnPalletList = palletq.Where(w => caseidList.Contains(w.CASE_ID)).OrderBy(o => o.RECEIPT_LINE_ID).ThenBy(o => o.LINE_ID).ToList();
                    operationType = "InboundInfoService_000231";
                }
                if (asnPalletList == null)
                {
                    asnPalletList = palletq.OrderBy(o => o.RECEIPT_LINE_ID).ThenBy(o => o.LINE_ID).ToList();
                }
                if (asnPalletList.Any())
                {
                    List<decimal> palletLineIds = asnPalletList.Select(s => s.RECEIPT_LINE_ID).Distinct().ToList();
                    dexpression.Contains("LINE_ID", palletLineIds);
                }
                else
                {
                    return C.R("InboundInfoService_000241");
                }
            }
            else if (!string.IsNullOrEmpty(fromlpnid))
            {
                dexpression.Append("LPN_ID", fromlpnid);
                operationType = "InboundInfoService_000232";
            }
            else if (!string.IsNullOrEmpty(fromcaseid))
            {
                string[] caseidList = fromcaseid.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                dexpression.Contains("CASE_ID", caseidList);
                operationType = "InboundInfoService_000231";
            }
            List<receipt_detail> asnPutawayList = baseRepository.GetQueryableByQuery(dexpression.GetExpression()).OrderBy(o => o.LINE_ID).ToList();
            // Owner switch SYS-10030, which defaults to false; when it is off, fully received
            // lines are dropped here and Closed lines are rejected in the loop below.
            var isclose = CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10030", receipt.OWNER_ID, false);
            if (!isclose)
            {
                asnPutawayList = asnPutawayList.Where(w => w.RECEIPT_STATUS_SC != ReceiptStatus.Received).ToList();
            }
            // An empty result, whether nothing matched or every line was already received, ends
            // the call before any data changes.
            if (asnPutawayList == null || asnPutawayList.Count == 0)
            {
                return C.R("InboundInfoService_000241"); //当前明细已经全部收货，无可执行上架的行！
            }
            // Only the first line with a blocked status is reported, because the accumulated text
            // is returned as soon as it is non-empty.
            foreach (var item in asnPutawayList)
            {
                if (item.RECEIPT_STATUS_SC == ReceiptStatus.Closed)
                {
                    if (!isclose)
                    {
                        backvalue += C.R("InboundInfoService_000233") + ";";
                    }
                }
                else if (item.RECEIPT_STATUS_SC == ReceiptStatus.Cancel)
                {
                    backvalue += C.R("InboundInfoService_000203") + ";";
                }
                else if (item.RECEIPT_STATUS_SC == ReceiptStatus.Scrap)
                {
                    backvalue += C.R("InboundInfoService_000204") + ";";
                }
                if (!string.IsNullOrEmpty(backvalue))
                {
                    return backvalue;
                }
            }
            LogEx.LogInfo(string.Format("ReceivingByCase- ReceivingForLPNOrCase-验证,耗时{0}ms", (DateTime.Now - now).TotalMilliseconds));
            // SKU IDs of all selected lines are gathered so that the owner cache can be filled in
            // bulk before the loop.
            string[] skuidlst = asnPutawayList.Select(n => n.SKU_ID).Distinct().ToArray();
            string skuownerid = receipt.SKU_OWNER_ID;

            CacheOwnerInfo cacheOwner = unity.Resolve<CacheOwnerInfo>();
            var cacheSetting = unity.Resolve<CacheSysSetting>();
            // Loads SKU, SKU-location and SKU-rule data for these SKUs into cacheOwner, which the
            // loop's GetSku, GetSkuLoc and GetSkuRule calls then read; the settings listed are
            // registered for the SKU owner.
            cacheOwner.AddSkus(skuownerid, skuidlst);
            cacheOwner.AddSkuLocs(skuownerid, skuidlst);
            cacheOwner.AddSkuRules(skuownerid, skuidlst);
            cacheSetting.Register(skuownerid, "SYS-10018", "SYS-10011", "SYS-10007", "SYS-10030", "SYS-10005", "SYS-10127", "SYS-10153");

            // reqAct starts as a fresh object; it is passed to every ReceivingRuleCheck call, and
            // its LpnId and weight fields are read back afterwards.
            ReceivingSkuDTO reqAct = new ReceivingSkuDTO();

            if (reqAct.AutoGenLpn && string.IsNullOrEmpty(reqAct.LpnId))
            {
                var lpnRep = unity.Resolve<CrudRepository<lpn>>();
                // Asks for exactly one new number from the LPN_ID sequence; any other count aborts
                // the call with an error.
                var lstLPN = _nextNumberGenService.GenNextNumStr("LPN_ID", 1, null, wh);
                if (lstLPN.Count != 1)
                {
                    return C.R("InboundInfoService_000234"); // 生成的LPN号为多个，目前不支持。
                }
                reqAct.LpnId = lstLPN[0];
            }
            // A generated LPN overrides the caller's target LPN for all history rows.
            if (reqAct.AutoGenLpn && !string.IsNullOrEmpty(reqAct.LpnId))
            {
                if (tolpnid != reqAct.LpnId)
                {
                    tolpnid = reqAct.LpnId;
                }
            }
            // SYS-10018 set to "Y" turns on the receipt-date handling applied per row below.
            var processAction = cacheSetting.GetSetting(receipt.OWNER_ID, "SYS-10018");
            // SYS-10011 holds the owner's date format string; a null value is turned into "" so
            // the later Trim calls cannot fail.
            var datetimeFormatSetting = cacheOwner.GetOwnerWorkSetting(receipt.OWNER_ID, "SYS-10011");
            if (datetimeFormatSetting.VALUE == null)
            {
                datetimeFormatSetting.VALUE = "";
            }

            // With pre-QC checking off, the PreQc step is handed to ExecuteReceiving as a step to
            // ignore; otherwise null is passed.
            List<int> ignoreSteps = null;
            if (!isCheckPreQc)
            {
                ignoreSteps = new List<int>() { ReceiptStep.PreQc };
            }
            // User and session are captured before the transaction so that UpdateReceiptStatus
            // after the commit runs for the same caller.
            var loginUser = UserContext.GetLoginUser();
            string sessionId = UserContext.GetUserSessionID();
            LogEx.LogInfo(string.Format("ReceivingByCase- ReceivingForLPNOrCase-组织数据,耗时{0}ms", (DateTime.Now - now).TotalMilliseconds));
            List<receipt_detail_history> dhList = new List<receipt_detail_history>();
            List<decimal> lineIds = asnPutawayList.Select(n => n.LINE_ID).ToList();
            // Lot rows for every selected line are read in one query, and each line's lot row is
            // then looked up in memory.
            List<receipt_detail_lot> rdlList = baseRepository.GetByQuery<receipt_detail_lot>(n => n.RECEIPT_ID == receipt.RECEIPT_ID && lineIds.Contains(n.LINE_ID));
            // Re-seeds the cache with the loaded receipt and its transport, trade partner and UDF
            // data, passing null for the second and third arguments.
            cr.SetData(receipt, null, null, cr.ReceiptTransport, cr.ReceiptTradePartner, cr.ReceiptUdf);
            // All history rows, line updates and the receipt status are committed together, in the
            // caller's transaction when one is open. Any exception rolls all of them back and
            // records the failure through a separate child container.
            using (var tran = uow.DataContext.Database.CurrentTransaction != null ? null : uow.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    receipt_detail_history dh = null;
                    foreach (var item in asnPutawayList)
                    {
                        // The lot row may be null here; it is passed to ExecuteReceiving as is.
                        var rdl = rdlList.FirstOrDefault(f => f.RECEIPT_ID == item.RECEIPT_ID && f.LINE_ID == item.LINE_ID);
                        // Palletized path: one history row per pallet row of this line, after
                        // which the line-level path is skipped.
                        if (asnPalletList != null)
                        {
                            // Pallet rows already flagged as received are skipped, and each row is
                            // flagged after it is processed, so repeating the call does not
                            // receive the same pallet row twice.
                            foreach (var pallet in asnPalletList.Where(w => w.RECEIPT_ID == item.RECEIPT_ID && w.RECEIPT_LINE_ID == item.LINE_ID && !w.IS_RECEIVED.Equals(CoreConst.Y)))
                            {
                                dh = new receipt_detail_history();
                                WmsAutoMapper.Mapper.Map<receipt_detail_lpn, receipt_detail_history>(pallet, dh);
                                dh.GUID = CommonMethod.GenerateGUID();
                                dh.receipt_detail = null;
                                dh.RECEIVED_QTY = pallet.PALLETIZED_QTY; //收货数量实际为托盘明细上的上架数量
                                // Links the history row to the pallet row it came from.
                                dh.RDL_LINE_ID = pallet.LINE_ID;

                                var palletSku = cacheOwner.GetSku(item.SKU_OWNER_ID, item.SKU_ID);
                                var palletSkuLoc = cacheOwner.GetSkuLoc(item.SKU_OWNER_ID, item.SKU_ID);


                                // Location priority: tolocid, unless it is empty or the literal
                                // text "null", then the line's LOC, then the location computed
                                // from the SKU, its location data and its rule.
                                dh.LOC = string.IsNullOrEmpty(item.LOC) ? inboundFunction.GetReceivingLoc(unity, null, palletSku, palletSkuLoc, cacheOwner.GetSkuRule(item.SKU_OWNER_ID, item.SKU_ID)) : item.LOC;
                                dh.LOC = string.IsNullOrEmpty(tolocid) || tolocid.Equals("null") ? dh.LOC : tolocid;
                                dh.LPN_ID = string.IsNullOrEmpty(tolpnid) ? item.LPN_ID : tolpnid;

                                // Case priority: tocaseid, then the line's CASE_ID, and the pallet
                                // row's CASE_ID when CommonMethod.CheckIsNull reports the line's
                                // value.
                                dh.CASE_ID = string.IsNullOrEmpty(tocaseid) ? CommonMethod.CheckIsNull(item.CASE_ID) ? pallet.CASE_ID : item.CASE_ID : tocaseid;
                                // When reqAct supplies a unit weight, only the unit value is set;
                                // totals are computed only from line values, for example NET_WGT
                                // 2.5 × RECEIVED_QTY 4 = TOTAL_NET_WGT 10.
                                if (reqAct.NetWgt != null)
                                {
                                    dh.NET_WGT = reqAct.NetWgt;
                                }
                                else
                                {
                                    dh.NET_WGT = item.NET_WGT;
                                    dh.TOTAL_NET_WGT = item.NET_WGT * dh.RECEIVED_QTY;
                                }

                                if (reqAct.GrossWgt != null)
                                {
                                    dh.GROSS_WGT = reqAct.GrossWgt;
                                }
                                else
                                {
                                    dh.GROSS_WGT = item.GROSS_WGT;
                                    dh.TOTAL_GROSS_WGT = item.GROSS_WGT * dh.RECEIVED_QTY;
                                }
                                if (reqAct.Volume != null)
                                {
                                    dh.VOLUME = reqAct.Volume;
                                }
                                else
                                {
                                    dh.VOLUME = item.VOLUME;
                                    dh.TOTAL_VOLUME = item.VOLUME * dh.RECEIVED_QTY;
                                }
                                dh.LENGTH = item.LENGTH;
                                dh.WIDTH = item.WIDTH;
                                dh.HEIGHT = item.HEIGHT;
                                if (skulot != null)
                                {
                                    inboundFunction.LotAttributeUpdate(skulot, dh);
                                }
                                // The format string is checked by formatting the current time and
                                // parsing the result back; failure stops the whole transaction
                                // with a BusinessException.
                                if (!string.IsNullOrEmpty(datetimeFormatSetting.VALUE.Trim()))
                                {
                                    //必须满足此条件才进行解析
                                    try
                                    {
                                        Convert.ToDateTime(DateTime.Now.ToString(datetimeFormatSetting.VALUE));
                                    }
                                    catch
                                    {
                                        throw new BusinessException("SYS-10011" + C.R("InboundInfoService_000235"));
                                    }
                                    // Passing the date through the format string drops any part
                                    // the format leaves out, so a date-only format turns any time
                                    // of day into midnight.
                                    dh.RECEIPT_DATE = dh.RECEIPT_DATE != null ? DateTime.Parse(DateTime.Parse(dh.RECEIPT_DATE.ToString()).ToString(datetimeFormatSetting.VALUE)) : DateTime.Parse(DateTime.Now.ToString(datetimeFormatSetting.VALUE));//如果有预收货，则预收货的时间作为收货日期上架
                                }
                                //指定模版进行日期校验 不能超过当前时间
                                if (processAction != null && processAction.VALUE == "Y")
                                {
                                    // With SYS-10018 on, a missing or MinValue date becomes the
                                    // current time, and a date whose day is earlier than today is
                                    // rejected.
                                    if (dh.RECEIPT_DATE == null || dh.RECEIPT_DATE.Value == DateTime.MinValue)
                                    {
                                        if (!string.IsNullOrEmpty(datetimeFormatSetting.VALUE.Trim()))
                                        {
                                            dh.RECEIPT_DATE = DateTime.Parse(DateTime.Now.ToString(datetimeFormatSetting.VALUE));
                                        }
                                        else
                                        {
                                            dh.RECEIPT_DATE = DateTime.Now;//如果系统没有配置，并且实收日期没有更改，直接取当前日期进行上架
                                        }
                                    }
                                    // Only the day parts are compared, so an earlier time on the
                                    // same day passes.
                                    if (Convert.ToDateTime(CommonMethod.GetDateTimeValue(dh.RECEIPT_DATE).ToString("yyyy-MM-dd")) < Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd")))
                                    {
                                        throw new BusinessException(C.R("InboundInfoService_000201"));//单据收货日期不能小于今天
                                    }
                                }
                                if (dh.RECEIPT_DATE == null)
                                {
                                    dh.RECEIPT_DATE = DateTime.Now;//如果系统没有配置，并且实收日期没有更改，直接取当前日期进行上架
                                }
                                // An explicit ReceivingTime overrides every date chosen above.
                                if (!string.IsNullOrEmpty(ReceivingTime))
                                {
                                    dh.RECEIPT_DATE = Convert.ToDateTime(ReceivingTime);//如果有更改收货时间上架
                                }
                                List<receipt_detail_history> palletSkipList = new List<receipt_detail_history>();
                                palletSkipList.Add(dh);
                                // The rule check takes a one-row list; the first result with IS_OK
                                // = N aborts with its message and code, otherwise the first IS_OK
                                // = Y result supplies the excess quantity.
                                var palletRes = inboundFunction.ReceivingRuleCheck(unity, palletSkipList, null, null, cr, cacheOwner, reqAct, true, cacheSetting);
                                // The rule check can leave an LPN on reqAct, which then becomes
                                // the target LPN for later rows.
                                if (!string.IsNullOrEmpty(reqAct.LpnId))
                                {
                                    tolpnid = reqAct.LpnId;
                                }
                                decimal excessqty = 0;
                                if (palletRes.FirstOrDefault(f => f.IS_OK == CoreConst.N) != null)
                                {
                                    var errinfo = palletRes.FirstOrDefault(f => f.IS_OK == CoreConst.N);
                                    throw new BusinessException(errinfo.ERROR_MSG, errinfo.ERROR_MSG_CODE);
                                }
                                else if (palletRes.FirstOrDefault(f => f.IS_OK == CoreConst.Y) != null)
                                {
                                    excessqty = palletRes.FirstOrDefault(f => f.IS_OK == CoreConst.Y).ExcessQty;
                                }
                                ReceivingParameter palletPara = new ReceivingParameter
                                {
                                    IsSkipShelfCheck = false
                                };
                                // Runs the receiving for this pallet row with the shelf check on,
                                // the excess quantity from the rule check and the steps to ignore.
                                inboundFunction.ExecuteReceiving(unity, uow, receipt, item, rdl, dh, palletSku, null, null, null, wh, palletPara, excessqty, null, ignoreSteps);
                                // A supplied LPN weight is stored as text in LPN_UDF1 of the LPN
                                // record named by reqAct.LpnId.
                                if (reqAct.LpnWeight != null)
                                {
                                    var lpnT = baseRepository.GetByID<lpn>(reqAct.LpnId);
                                    lpnT.LPN_UDF1 = reqAct.LpnWeight.Value.ToString();
                                    baseRepository.Update(lpnT);
                                }
                                dhList.Add(dh);
                                // Flags the pallet row as received in the same transaction as the
                                // receiving, so a rollback also clears the flag.
                                pallet.IS_RECEIVED = CoreConst.Y;
                                baseRepository.Update(pallet);
                            }
                            // Palletized receipts never reach the line-quantity path, even when no
                            // unreceived pallet row matched this line.
                            continue;
                        }
                        // Open quantity, with nulls as zero: expected 10, received 3, rejected 2
                        // gives 5; a result of 0 or less means nothing is left and the line is
                        // skipped.
                        var remainQty = item.EXPECTED_QTY.GetValueOrDefault() - item.RECEIVED_QTY.GetValueOrDefault() - item.REJECTED_QTY.GetValueOrDefault();
                        if (remainQty <= 0)
                        {
                            continue; //如果当前的明细的qty小于0
                        }
                        dh = new receipt_detail_history();
                        dh.GUID = CommonMethod.GenerateGUID();
                        // The history row is filled from the detail line and then from its lot
                        // row; First throws when the lot row is missing, and the catch block rolls
                        // everything back.
                        dh.Extend(item);
                        dh.RECEIPT_LINE_ID = item.LINE_ID;
                        var first_rdl = rdlList.First(n => n.RECEIPT_ID == item.RECEIPT_ID && n.LINE_ID == item.LINE_ID);
                        dh.Extend(first_rdl);
                        // Only lines still in New status keep the date copied from the line; for
                        // others it is cleared and derived again below.
                        if (item.RECEIPT_STATUS_SC != ReceiptStatus.New)
                        {
                            dh.RECEIPT_DATE = null;
                        }
                        // 上架数量 = 当前的数量 - ( qty量+reject量)
                        dh.RECEIVED_QTY = remainQty;
                        // SKU data is read from the caches filled before the transaction.
                        var item_sku = cacheOwner.GetSku(item.SKU_OWNER_ID, item.SKU_ID);
                        var skuLoc = cacheOwner.GetSkuLoc(item.SKU_OWNER_ID, item.SKU_ID);
                        // Same location priority as on the pallet path: tolocid, then the line's
                        // LOC, then the computed location.
                        dh.LOC = string.IsNullOrEmpty(item.LOC) ? inboundFunction.GetReceivingLoc(unity, null, item_sku, skuLoc, cacheOwner.GetSkuRule(item.SKU_OWNER_ID, item.SKU_ID)) : item.LOC;
                        dh.LOC = string.IsNullOrEmpty(tolocid) || tolocid.Equals("null") ? dh.LOC : tolocid;
                        dh.LPN_ID = string.IsNullOrEmpty(tolpnid) ? item.LPN_ID : tolpnid;
                        //允许改变箱号
                        dh.CASE_ID = string.IsNullOrEmpty(tocaseid) ? item.CASE_ID : tocaseid;
                        // Supplied unit weights and volume replace the line values; the totals are
                        // only computed from line values, for example VOLUME 0.2 × RECEIVED_QTY 5
                        // = TOTAL_VOLUME 1.
                        if (reqAct.NetWgt != null)
                        {
                            dh.NET_WGT = reqAct.NetWgt;
                        }
                        else
                        {
                            dh.NET_WGT = item.NET_WGT;
                            dh.TOTAL_NET_WGT = item.NET_WGT * dh.RECEIVED_QTY;
                        }

                        if (reqAct.GrossWgt != null)
                        {
                            dh.GROSS_WGT = reqAct.GrossWgt;
                        }
                        else
                        {
                            dh.GROSS_WGT = item.GROSS_WGT;
                            dh.TOTAL_GROSS_WGT = item.GROSS_WGT * dh.RECEIVED_QTY;
                        }
                        if (reqAct.Volume != null)
                        {
                            dh.VOLUME = reqAct.Volume;
                        }
                        else
                        {
                            dh.VOLUME = item.VOLUME;
                            dh.TOTAL_VOLUME = item.VOLUME * dh.RECEIVED_QTY;
                        }

                        dh.LENGTH = item.LENGTH;
                        dh.WIDTH = item.WIDTH;
                        dh.HEIGHT = item.HEIGHT;
                        if (skulot != null)
                        {
                            inboundFunction.LotAttributeUpdate(skulot, dh);
                        }
                        // Same format check and reformatting as on the pallet path.
                        if (!string.IsNullOrEmpty(datetimeFormatSetting.VALUE.Trim()))
                        {
                            //必须满足此条件才进行解析
                            try
                            {
                                Convert.ToDateTime(DateTime.Now.ToString(datetimeFormatSetting.VALUE));
                            }
                            catch
                            {
                                throw new BusinessException("SYS-10011" + C.R("InboundInfoService_000235"));
                            }
                            dh.RECEIPT_DATE = dh.RECEIPT_DATE != null ? DateTime.Parse(DateTime.Parse(dh.RECEIPT_DATE.ToString()).ToString(datetimeFormatSetting.VALUE)) : DateTime.Parse(DateTime.Now.ToString(datetimeFormatSetting.VALUE));//如果有预收货，则预收货的时间作为收货日期上架
                        }

                        //指定模板，根据实收日期进行上架
                        if (processAction != null && processAction.VALUE == "Y")
                        {
                            // On this path, with SYS-10018 on, the date is always reset to the
                            // current time, formatted when a format is set; no earlier-than-today
                            // check runs here.
                            if (!string.IsNullOrEmpty(datetimeFormatSetting.VALUE.Trim()))
                            {
                                dh.RECEIPT_DATE = DateTime.Parse(DateTime.Now.ToString(datetimeFormatSetting.VALUE));
                            }
                            else
                            {
                                dh.RECEIPT_DATE = DateTime.Now;
                            }
                        }
                        // Fallback when no setting produced a date.
                        if (dh.RECEIPT_DATE == null)
                        {
                            dh.RECEIPT_DATE = DateTime.Now;//如果系统没有配置，并且实收日期没有更改，直接取当前日期进行上架
                        }
                        LogEx.LogInfo(string.Format("ReceivingByCase- ReceivingForLPNOrCase-单条收货--处理收货日期,耗时{0}ms", (DateTime.Now - now).TotalMilliseconds));

                        List<receipt_detail_history> skiplist = new List<receipt_detail_history>();
                        skiplist.Add(dh);
                        // Same single-row rule check as on the pallet path: the first failure
                        // throws, otherwise the excess quantity is passed on.
                        var res = inboundFunction.ReceivingRuleCheck(unity, skiplist, null, null, cr, cacheOwner, reqAct, true, cacheSetting);
                        LogEx.LogInfo(string.Format("ReceivingByCase- ReceivingForLPNOrCase-单条收货--验证规则,耗时{0}ms", (DateTime.Now - now).TotalMilliseconds));
                        if (!string.IsNullOrEmpty(reqAct.LpnId))
                        {
                            tolpnid = reqAct.LpnId;
                        }
                        decimal exqty = 0;
                        if (res.FirstOrDefault(f => f.IS_OK == CoreConst.N) != null)
                        {
                            var errinfo = res.FirstOrDefault(f => f.IS_OK == CoreConst.N);
                            throw new BusinessException(errinfo.ERROR_MSG, errinfo.ERROR_MSG_CODE);
                        }
                        else if (res.FirstOrDefault(f => f.IS_OK == CoreConst.Y) != null)
                        {
                            exqty = res.FirstOrDefault(f => f.IS_OK == CoreConst.Y).ExcessQty;
                        }
                        ReceivingParameter para = new ReceivingParameter
                        {
                            IsSkipShelfCheck = false
                        };
                        // Uses the lot row found by First, so on this path the lot argument is
                        // never null.
                        inboundFunction.ExecuteReceiving(unity, uow, receipt, item, first_rdl, dh, item_sku, null, null, null, wh, para, exqty, null, ignoreSteps);
                        if (reqAct.LpnWeight != null)
                        {
                            var lpnT = baseRepository.GetByID<lpn>(reqAct.LpnId);
                            lpnT.LPN_UDF1 = reqAct.LpnWeight.Value.ToString();
                            baseRepository.Update(lpnT);
                        }
                        dhList.Add(dh);
                    }
                    // The receipt becomes Received only when the value built from the received,
                    // rejected and putaway totals equals TOTAL_EXPECTED_QTY; otherwise it is
                    // PartReceived.
                    receipt.RECEIPT_STATUS_SC = CommonMethod.GetDecPlus(receipt.TOTAL_RECEIVED_QTY, receipt.TOTAL_REJECTED_QTY, receipt.TOTAL_PUTAWAY_QTY) == receipt.TOTAL_EXPECTED_QTY ? ReceiptStatus.Received : ReceiptStatus.PartReceived; //如果全部上架，需要修改ASN状态
                    // Logs the operation with the LPN or case operation key chosen during line
                    // selection.
                    inboundCommonMethod.ReceiptOperationNew(receipt.RECEIPT_ID, string.Empty, "BaseInfoService_000062", string.Empty, operationType, unity, uow);
                    // The unit of work is saved before the transaction commits; tran is null when
                    // the caller already holds a transaction, so that caller commits.
                    uow.Commit(true);
                    tran?.Commit();
                    // Runs after the commit, with the user and session captured earlier.
                    inboundCommonMethod.UpdateReceiptStatus(asnid, ReceiptStep.Receiving, false, loginUser, sessionId, wh);
                    LogEx.LogInfo(string.Format("ReceivingByCase- ReceivingForLPNOrCase-更新订单状态,耗时{0}ms", (DateTime.Now - now).TotalMilliseconds));
                    if (dhList.Count > 0)
                    {
                        //根据Putaway/QC规则生成Putaway/QC单
                        if (cr.Process.IS_RECEIPT_QC == CoreConst.Y || cr.Process.IS_RECEIPT_PUTAWAY == CoreConst.Y)
                        {
                            inboundFunction.AutoAddQcOrPutaway(asnid, "", "", dhList, null, "RECEIVING", wh: wh);
                        }
                    }
                    // qty is assigned only on success, as the sum of RECEIVED_QTY over all history
                    // rows, with null counted as 0; on failure the caller's value is left
                    // unchanged.
                    qty = dhList.Sum(n => n.RECEIVED_QTY ?? 0); //返回的单明细上架的数量
                }
                catch (Exception ex)
                {
                    // On any failure the pending changes are reset and the transaction is rolled
                    // back, and the exception message becomes the return value.
                    LogEx.LogError(ex);
                    uow.Reset();
                    tran?.Rollback();
                    backvalue = ex.Message;
                    // A child container is created so that the failure record is written outside
                    // the work that was rolled back.
                    using (IWorkContextScope ws = Tools.UnityTool.GetCreateChildContainer(ref wh)) //创建子容器
                    {
                        var childUnity = ws.WorkContext as IWmsWorkContext;
                        var childUow = childUnity.Resolve<UnitOfWork<scmwmsContext>>();
                        inboundCommonMethod.ReceiptOperationNew(receipt.RECEIPT_ID, "BaseInfoService_000216", "BaseInfoService_000062", "{1}", ex.Message, childUnity, uow);
                        childUow.Commit(true);
                    }
                }
                finally
                {
                    tran?.Dispose();
                }
            }
            // Empty when receiving succeeded; otherwise the exception message from the catch
            // block.
            return backvalue;
        }
    }
}
