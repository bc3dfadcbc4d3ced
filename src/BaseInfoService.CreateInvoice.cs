/*
 * Generates billing charges for batches of warehouse documents and builds one text report of the
 * results. ThreadCreateInvoice branches on an execType string. Seven document kinds (MOVE through
 * LOAD_ORDER) run in a child container scope. RECEIPT, SHIPPING and OG_REPORT run in a context
 * taken from the container returned by GetUnityContainer. In each per-document branch, every item
 * is passed to a BillingService Build*Charge method, and a non-empty return counts as a success.
 * CreateInventoryInvoiceTrackReceipt only opens a child scope and delegates to the overload that
 * takes the work context. GetInventoryHistorieDatas reads a SQL query's rows in pages of 10000 and
 * concatenates them.
 */
using Dapper;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Core.Exceptions;
using Quantum.Framework.Infrastructure.Tools;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionService.CommonException;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Ouput;
using SCM.WMS7.Model.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SCM.Contract.Cloud;
using SCM.Contract.Message;
using SCM.Contract.RoleManage;
using SCM.WMS7.DTO.Upload;
using SCM.WMS7.Model;
using Quantum.FrameWorkCore.EFEx.Extensions;
using Quantum.FrameWorkCore.Utils.CodingCommon;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.Service.Tools;
using SCM.Contract.ConvertValue;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.Output;
using System.Collections.Concurrent;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Tools.CloudStorage;
using SCM.Contract;
using SCM.Contract.WebWork;
using SCM.WMS7.Service.Tools.FTP;
using SCM.WMS7.Proxy.CustomsDeclaration;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Returns the accumulated report for the given execType. An execType that matches none of
        /// the branches still creates the second context below, but returns an empty string.
        /// </summary>
        private string ThreadCreateInvoice(WHConfigQueryDTO whconfig, string execType, List<object> dataList, Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            // Called first, before any container is created or any service resolved, so that all
            // the work below runs with the passed login user and session id attached.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            // Every branch appends to this one builder. Per-item lines are written with Append, so
            // items run together on one line. Only the summaries use AppendLine.
            StringBuilder sbResult = new StringBuilder();
            // The scope is disposed at this block's closing brace. The document kinds handled
            // inside it must finish before then, and wokcontext and IBillingService must not be
            // used after the block ends.
            using (IWorkContextScope scop = UnityTool.GetCreateChildContainer(ref whconfig))
            {
                Quantum.Framework.IWmsWorkContext wokcontext = scop.WorkContext as Quantum.Framework.IWmsWorkContext;
                // Registers whconfig in this context before BillingService is resolved from it.
                // The same order is repeated for the second context further down.
                this.RegWHConfig(wokcontext, whconfig);
                var IBillingService = wokcontext.Resolve<BillingService>();
                // The execType checks are separate if statements rather than else-if. Each string
                // is distinct, so at most one branch does work, but every condition is still
                // evaluated.
                if (execType == "MOVE")
                {
                    // Only the counts of these two lists and the failed ids reach the summary
                    // line. The succeeded ids are collected but only counted.
                    List<string> sucs = new List<string>();
                    List<string> falies = new List<string>();
                    foreach (var item in dataList)
                    {
                        // The as cast depends on the caller having filled dataList with
                        // InvMoveEditDTO items when execType is MOVE. The same pairing of type and
                        // execType holds in every branch below.
                        InvMoveEditDTO moveData = item as InvMoveEditDTO;
                        try
                        {
                            // A non-empty string means the charge was built. A null or empty
                            // string is treated as a failure without an exception being thrown.
                            // The third argument is always passed as null here.
                            string successResult = IBillingService.BuildInvMoveCharge(wokcontext, moveData, null, whconfig);
                            if (!string.IsNullOrEmpty(successResult))
                            {
                                sucs.Add(moveData.MOVE_ID);
                                sbResult.Append(successResult);
                                // On success, the charge text returned by BillingService is
                                // written first, followed by the document id and a localized
                                // resource text.
                                sbResult.Append(moveData.MOVE_ID + WebUI.C.R("BaseInfoService_000215;"));
                            }
                            else
                            {
                                falies.Add(moveData.MOVE_ID);
                                sbResult.Append(moveData.MOVE_ID + WebUI.C.R("BaseInfoService_000216"));
                            }
                            // Written for both outcomes. It consists of either the returned charge
                            // text or the failure resource text, then five dashes, then the whole
                            // DTO as JSON. For example, a returned "OK" gives
                            // "OK-----{...json...}".
                            sbResult.Append(string.Format("{0}-----", string.IsNullOrEmpty(successResult) ? WebUI.C.R("BaseInfoService_000216") : successResult) + JsonEx.JsonConvert.JsonSerializer(moveData));
                        }
                        catch (Exception ex)
                        {
                            // An exception counts the item as failed and logs its JSON plus
                            // ex.Message. The loop then continues, so one failing item does not
                            // stop the rest of the batch.
                            falies.Add(moveData.MOVE_ID);
                            sbResult.Append(WebUI.C.R("BaseInfoService_000216:") + JsonEx.JsonConvert.JsonSerializer(moveData) + "   " + ex.Message);
                        }
                    }
                    // Summary format arguments: {0} is the success count, {1} the failure count,
                    // and {2} the failed ids. For ids A, B and C where only B fails, these are 2,
                    // 1 and "B". This branch joins ids with "," while the later branches use ", ".
                    sbResult.AppendLine(string.Format(WebUI.C.R("BaseInfoService_000217"), sucs.Count, falies.Count, string.Join(",", falies.ToArray())));
                }

                // Same per-item pattern as MOVE, keyed by TRANSFER_ID. An empty result uses
                // resource 000218 instead of 000216.
                if (execType == "TRANSFER")
                {
                    List<string> sucs = new List<string>();
                    List<string> falies = new List<string>();
                    foreach (var item in dataList)
                    {
                        // Items must be InvTransferEditDTO when execType is TRANSFER.
                        InvTransferEditDTO moveData = item as InvTransferEditDTO;
                        try
                        {
                            string successResult = IBillingService.BuildInvTransferCharge(wokcontext, moveData, null, whconfig);
                            if (!string.IsNullOrEmpty(successResult))
                            {
                                sucs.Add(moveData.TRANSFER_ID);
                                sbResult.Append(successResult);
                                sbResult.Append(moveData.TRANSFER_ID + WebUI.C.R("BaseInfoService_000215;"));
                            }
                            else
                            {
                                falies.Add(moveData.TRANSFER_ID);
                                sbResult.Append(moveData.TRANSFER_ID + WebUI.C.R("BaseInfoService_000218;"));
                            }
                            sbResult.Append(string.Format("{0}-----", string.IsNullOrEmpty(successResult) ? WebUI.C.R("BaseInfoService_000216") : successResult) + JsonEx.JsonConvert.JsonSerializer(moveData));
                        }
                        catch (Exception ex)
                        {
                            falies.Add(moveData.TRANSFER_ID);
                            sbResult.Append(WebUI.C.R("BaseInfoService_000216:") + JsonEx.JsonConvert.JsonSerializer(moveData) + "   " + ex.Message);
                        }
                    }
                    sbResult.AppendLine(string.Format(WebUI.C.R("BaseInfoService_000219"), sucs.Count, falies.Count, string.Join(", ", falies.ToArray())));
                }

                // Same pattern for OTRANSFER, keyed by OTRANSFER_ID. From here on, an empty result
                // uses resource 000220.
                if (execType == "OTRANSFER")
                {
                    List<string> sucs = new List<string>();
                    List<string> falies = new List<string>();
                    foreach (var item in dataList)
                    {
                        InvOtransferEditDTO moveData = item as InvOtransferEditDTO;
                        try
                        {
                            string successResult = IBillingService.BuildInvOtransferCharge(wokcontext, moveData, null, whconfig);
                            if (!string.IsNullOrEmpty(successResult))
                            {
                                sucs.Add(moveData.OTRANSFER_ID);
                                sbResult.Append(successResult);
                                sbResult.Append(moveData.OTRANSFER_ID + WebUI.C.R("BaseInfoService_000215;"));
                            }
                            else
                            {
                                falies.Add(moveData.OTRANSFER_ID);
                                sbResult.Append(moveData.OTRANSFER_ID + WebUI.C.R("BaseInfoService_000220;"));
                            }
                            sbResult.Append(string.Format("{0}-----", string.IsNullOrEmpty(successResult) ? WebUI.C.R("BaseInfoService_000216") : successResult) + JsonEx.JsonConvert.JsonSerializer(moveData));
                        }
                        catch (Exception ex)
                        {
                            falies.Add(moveData.OTRANSFER_ID);
                            sbResult.Append(WebUI.C.R("BaseInfoService_000216:") + JsonEx.JsonConvert.JsonSerializer(moveData) + "   " + ex.Message);
                        }
                    }
                    sbResult.AppendLine(string.Format(WebUI.C.R("BaseInfoService_000221"), sucs.Count, falies.Count, string.Join(", ", falies.ToArray())));
                }

                // Same pattern for COUNT, keyed by INVCOUNT_ID and charged through
                // BuildInvCountCharge.
                if (execType == "COUNT")
                {
                    List<string> sucs = new List<string>();
                    List<string> falies = new List<string>();
                    foreach (var item in dataList)
                    {
                        InvCountEditDTO moveData = item as InvCountEditDTO;
                        try
                        {
                            string successResult = IBillingService.BuildInvCountCharge(wokcontext, moveData, null, whconfig);
                            if (!string.IsNullOrEmpty(successResult))
                            {
                                sucs.Add(moveData.INVCOUNT_ID);
                                sbResult.Append(successResult);
                                sbResult.Append(moveData.INVCOUNT_ID + WebUI.C.R("BaseInfoService_000215;"));
                            }
                            else
                            {
                                falies.Add(moveData.INVCOUNT_ID);
                                sbResult.Append(moveData.INVCOUNT_ID + WebUI.C.R("BaseInfoService_000220;"));
                            }
                            sbResult.Append(string.Format("{0}-----", string.IsNullOrEmpty(successResult) ? WebUI.C.R("BaseInfoService_000216") : successResult) + JsonEx.JsonConvert.JsonSerializer(moveData));
                        }
                        catch (Exception ex)
                        {
                            falies.Add(moveData.INVCOUNT_ID);
                            sbResult.Append(WebUI.C.R("BaseInfoService_000216:") + JsonEx.JsonConvert.JsonSerializer(moveData) + "   " + ex.Message);
                        }
                    }
                    sbResult.AppendLine(string.Format(WebUI.C.R("BaseInfoService_000222"), sucs.Count, falies.Count, string.Join(", ", falies.ToArray())));
                }

                // Same pattern for ASSEMBLY_ORDER, keyed by ASSEMBLY_ID.
                if (execType == "ASSEMBLY_ORDER")
                {
                    List<string> sucs = new List<string>();
                    List<string> falies = new List<string>();
                    foreach (var item in dataList)
                    {
                        AssemblyOrderEditDTO moveData = item as AssemblyOrderEditDTO;
                        try
                        {
                            string successResult = IBillingService.BuildAssemblyOrderCharge(wokcontext, moveData, null, whconfig);
                            if (!string.IsNullOrEmpty(successResult))
                            {
                                sucs.Add(moveData.ASSEMBLY_ID);
                                sbResult.Append(successResult);
                                sbResult.Append(moveData.ASSEMBLY_ID + WebUI.C.R("BaseInfoService_000215;"));
                            }
                            else
                            {
                                falies.Add(moveData.ASSEMBLY_ID);
                                sbResult.Append(moveData.ASSEMBLY_ID + WebUI.C.R("BaseInfoService_000220;"));
                            }
                            sbResult.Append(string.Format("{0}-----", string.IsNullOrEmpty(successResult) ? WebUI.C.R("BaseInfoService_000216") : successResult) + JsonEx.JsonConvert.JsonSerializer(moveData));
                        }
                        catch (Exception ex)
                        {
                            falies.Add(moveData.ASSEMBLY_ID);
                            sbResult.Append(WebUI.C.R("BaseInfoService_000216:") + JsonEx.JsonConvert.JsonSerializer(moveData) + "   " + ex.Message);
                        }
                    }
                    sbResult.AppendLine(string.Format(WebUI.C.R("BaseInfoService_000223"), sucs.Count, falies.Count, string.Join(", ", falies.ToArray())));
                }

                // Same pattern for DISASSEMBLY_ORDER, keyed by DISASSEMBLY_ID.
                if (execType == "DISASSEMBLY_ORDER")
                {
                    List<string> sucs = new List<string>();
                    List<string> falies = new List<string>();
                    foreach (var item in dataList)
                    {
                        DisassemblyOrderEditDTO moveData = item as DisassemblyOrderEditDTO;
                        try
                        {
                            string successResult = IBillingService.BuildDisassemblyOrderCharge(wokcontext, moveData, null, whconfig);
                            if (!string.IsNullOrEmpty(successResult))
                            {
                                sucs.Add(moveData.DISASSEMBLY_ID);
                                sbResult.Append(successResult);
                                sbResult.Append(moveData.DISASSEMBLY_ID + WebUI.C.R("BaseInfoService_000215;"));
                            }
                            else
                            {
                                falies.Add(moveData.DISASSEMBLY_ID);
                                sbResult.Append(moveData.DISASSEMBLY_ID + WebUI.C.R("BaseInfoService_000220;"));
                            }
                            sbResult.Append(string.Format("{0}-----", string.IsNullOrEmpty(successResult) ? WebUI.C.R("BaseInfoService_000216") : successResult) + JsonEx.JsonConvert.JsonSerializer(moveData));
                        }
                        catch (Exception ex)
                        {
                            falies.Add(moveData.DISASSEMBLY_ID);
                            sbResult.Append(WebUI.C.R("BaseInfoService_000216:") + JsonEx.JsonConvert.JsonSerializer(moveData) + "   " + ex.Message);
                        }
                    }
                    sbResult.AppendLine(string.Format(WebUI.C.R("BaseInfoService_000224"), sucs.Count, falies.Count, string.Join(", ", falies.ToArray())));
                }

                // Same pattern for VAS_ORDER, keyed by VAS_ORDER_ID.
                if (execType == "VAS_ORDER")
                {
                    List<string> sucs = new List<string>();
                    List<string> falies = new List<string>();
                    foreach (var item in dataList)
                    {
                        VasOrderEditDTO moveData = item as VasOrderEditDTO;
                        try
                        {
                            string successResult = IBillingService.BuildVasOrderCharge(wokcontext, moveData, null, whconfig);
                            if (!string.IsNullOrEmpty(successResult))
                            {
                                sucs.Add(moveData.VAS_ORDER_ID);
                                sbResult.Append(successResult);
                                sbResult.Append(moveData.VAS_ORDER_ID + WebUI.C.R("BaseInfoService_000215;"));
                            }
                            else
                            {
                                falies.Add(moveData.VAS_ORDER_ID);
                                sbResult.Append(moveData.VAS_ORDER_ID + WebUI.C.R("BaseInfoService_000220;"));
                            }
                            sbResult.Append(string.Format("{0}-----", string.IsNullOrEmpty(successResult) ? WebUI.C.R("BaseInfoService_000216") : successResult) + JsonEx.JsonConvert.JsonSerializer(moveData));
                        }
                        catch (Exception ex)
                        {
                            falies.Add(moveData.VAS_ORDER_ID);
                            sbResult.Append(WebUI.C.R("BaseInfoService_000216:") + JsonEx.JsonConvert.JsonSerializer(moveData) + "   " + ex.Message);
                        }
                    }
                    sbResult.AppendLine(string.Format(WebUI.C.R("BaseInfoService_000225"), sucs.Count, falies.Count, string.Join(", ", falies.ToArray())));
                }

                // Same pattern for LOAD_ORDER, keyed by LOAD_ID. This is the last kind handled
                // inside the child scope.
                if (execType == "LOAD_ORDER")
                {
                    List<string> sucs = new List<string>();
                    List<string> falies = new List<string>();
                    foreach (var item in dataList)
                    {
                        LoadOrderEditDTO moveData = item as LoadOrderEditDTO;
                        try
                        {
                            string successResult = IBillingService.BuildLoadOrderCharge(wokcontext, moveData, null, whconfig);
                            if (!string.IsNullOrEmpty(successResult))
                            {
                                sucs.Add(moveData.LOAD_ID);
                                sbResult.Append(successResult);
                                sbResult.Append(moveData.LOAD_ID + WebUI.C.R("BaseInfoService_000215;"));
                            }
                            else
                            {
                                falies.Add(moveData.LOAD_ID);
                                sbResult.Append(moveData.LOAD_ID + WebUI.C.R("BaseInfoService_000220;"));
                            }
                            sbResult.Append(string.Format("{0}-----", string.IsNullOrEmpty(successResult) ? WebUI.C.R("BaseInfoService_000216") : successResult) + JsonEx.JsonConvert.JsonSerializer(moveData));
                        }
                        catch (Exception ex)
                        {
                            falies.Add(moveData.LOAD_ID);
                            sbResult.Append(WebUI.C.R("BaseInfoService_000216:") + JsonEx.JsonConvert.JsonSerializer(moveData) + "   " + ex.Message);
                        }
                    }
                    sbResult.AppendLine(string.Format(WebUI.C.R("BaseInfoService_000226"), sucs.Count, falies.Count, string.Join(", ", falies.ToArray())));
                }
            }

            // Runs after the child scope is disposed, whatever execType is. This context comes
            // from GetUnityContainer instead of a disposable child scope, and this method never
            // disposes it.
            Quantum.Framework.IWmsWorkContext wokcontext2 = UnityTool.GetUnityContainer(ref whconfig);
            // Registration again precedes Resolve, mirroring the first context. whconfig is the
            // instance passed by ref to both UnityTool calls.
            this.RegWHConfig(wokcontext2, whconfig);
            var IBillingService2 = wokcontext2.Resolve<BillingService>();
            // RECEIPT follows the same per-item pattern, but uses the second context and its
            // BillingService, keyed by RECEIPT_ID.
            if (execType == "RECEIPT")
            {
                List<string> sucs = new List<string>();
                List<string> falies = new List<string>();
                foreach (var item in dataList)
                {
                    ReceiptEditDTO moveData = item as ReceiptEditDTO;
                    try
                    {
                        string successResult = IBillingService2.BuildReceiptCharge(wokcontext2, moveData, null, whconfig);
                        if (!string.IsNullOrEmpty(successResult))
                        {
                            sucs.Add(moveData.RECEIPT_ID);
                            sbResult.Append(successResult);
                            sbResult.Append(moveData.RECEIPT_ID + WebUI.C.R("BaseInfoService_000215;"));
                        }
                        else
                        {
                            falies.Add(moveData.RECEIPT_ID);
                            sbResult.Append(moveData.RECEIPT_ID + WebUI.C.R("BaseInfoService_000220;"));
                        }
                        sbResult.Append(string.Format("{0}-----", string.IsNullOrEmpty(successResult) ? WebUI.C.R("BaseInfoService_000216") : successResult) + JsonEx.JsonConvert.JsonSerializer(moveData));
                    }
                    catch (Exception ex)
                    {
                        falies.Add(moveData.RECEIPT_ID);
                        sbResult.Append(WebUI.C.R("BaseInfoService_000216:") + JsonEx.JsonConvert.JsonSerializer(moveData) + "   " + ex.Message);
                    }
                }
                sbResult.AppendLine(string.Format(WebUI.C.R("BaseInfoService_000227"), sucs.Count, falies.Count, string.Join(", ", falies.ToArray())));
            }

            // SHIPPING uses the second context, keyed by SHIPPING_ORDER_ID.
            if (execType == "SHIPPING")
            {
                List<string> sucs = new List<string>();
                List<string> falies = new List<string>();
                foreach (var item in dataList)
                {
                    ShippingOrderEditDTO moveData = item as ShippingOrderEditDTO;
                    try
                    {
                        string successResult = IBillingService2.BuildShippingOrderCharge(wokcontext2, moveData, null, whconfig);
                        if (!string.IsNullOrEmpty(successResult))
                        {
                            sucs.Add(moveData.SHIPPING_ORDER_ID);
                            sbResult.Append(successResult);
                            sbResult.Append(moveData.SHIPPING_ORDER_ID + WebUI.C.R("BaseInfoService_000215;"));
                        }
                        else
                        {
                            falies.Add(moveData.SHIPPING_ORDER_ID);
                            sbResult.Append(moveData.SHIPPING_ORDER_ID + WebUI.C.R("BaseInfoService_000220;"));
                        }
                        sbResult.Append(string.Format("{0}-----", string.IsNullOrEmpty(successResult) ? WebUI.C.R("BaseInfoService_000216") : successResult) + JsonEx.JsonConvert.JsonSerializer(moveData));
                    }
                    catch (Exception ex)
                    {
                        falies.Add(moveData.SHIPPING_ORDER_ID);
                        // Unlike every other branch, this catch appends ex.StackTrace instead of
                        // ex.Message.
                        sbResult.Append(WebUI.C.R("BaseInfoService_000216:") + JsonEx.JsonConvert.JsonSerializer(moveData) + "   " + ex.StackTrace);
                    }
                }
                sbResult.AppendLine(string.Format(WebUI.C.R("BaseInfoService_000228"), sucs.Count, falies.Count, string.Join(", ", falies.ToArray())));
            }

            // OG_REPORT does not call BillingService. It sends the whole batch to IWSService in
            // one call and then reports results per id.
            if (execType == "OG_REPORT")
            {
                string host = string.Empty;
                // The VALUE of setting SYS-WS-10002 is used as the host passed to WSClient. A
                // missing setting or an empty VALUE leaves host empty.
                owner_work_setting setting = CacheMethod.GetSetting("SYS-WS-10002", null, wokcontext2);
                if (setting != null && !string.IsNullOrEmpty(setting.VALUE))
                {
                    host = setting.VALUE;
                    //允许创建账单
                }
                // Without a host, nothing is sent and only message 000232 is appended. The batch
                // is neither invoiced nor marked.
                if (!string.IsNullOrEmpty(host))
                {
                    List<string> sucs = new List<string>();
                    List<string> falies = new List<string>();
                    IWSService IWSService = wokcontext2.Resolve<IWSService>();
                    // Each item is cast with as, so an item that is not an OgReportEditDTO is
                    // passed on as a null entry rather than skipped.
                    var result = IWSService.CreateInvoice(dataList.Select(s => s as OgReportEditDTO).ToList());
                    // A null or empty result list appends message 000231, and nothing is marked as
                    // billed.
                    if (result != null && result.Any())
                    {
                        // Only EXEC_RESULT "Y" counts as success and only "N" as failure. Any
                        // other value falls into neither count.
                        List<WebApiResult> isSuccess = result.Where(w => w.EXEC_RESULT == "Y").ToList();
                        if (isSuccess.Any())
                        {
                            // Only the ids of successful results are sent back to mark the reports
                            // as billed. When no result succeeds, WSClient is not called at all.
                            WSClient.GetInstance(host).UpdateOgReportIsBill(isSuccess.Select(s => s.ID).ToList(), whconfig);
                        }
                        List<WebApiResult> isFail = result.Where(w => w.EXEC_RESULT == "N").ToList();
                        // Arguments: success count, failure count, and one 000230-formatted entry
                        // per failure built from ID and ERROR_MSG, joined with ";". For two
                        // successes and one failure on id X this gives 2, 1 and a single entry for
                        // X.
                        sbResult.Append(string.Format(WebUI.C.R("BaseInfoService_000229"), isSuccess.Count, isFail.Count, string.Join(";", isFail.Select(s => string.Format(WebUI.C.R("BaseInfoService_000230"), s.ID, s.ERROR_MSG)).ToArray())));
                    }
                    else
                    {
                        sbResult.Append(WebUI.C.R("BaseInfoService_000231"));
                    }
                }
                else
                {
                    sbResult.AppendLine(WebUI.C.R("BaseInfoService_000232"));
                }
            }

            // The string holds every branch's output in order. For OG_REPORT the summary is
            // written with Append, not AppendLine, unless the host was missing.
            return sbResult.ToString();
        }

        /// <summary>
        /// 创建库内操作账单线程
        /// </summary>
        /// <param name="hissearchParameters">查询参数</param>
        /// <param name="whconfig">WhConfig</param>
        /// <param name="isTrackReceipt">写入费用</param>
        /// <param name="days">创建新账单条数</param>
        /// <returns></returns>
        public string CreateInventoryInvoiceTrackReceipt(SearchParameters hissearchParameters, WHConfigQueryDTO whconfig, int days, bool isTrackReceipt = false)
        {
            // The return sits inside the using block, so the child scope is disposed only after
            // the delegated call has completed.
            using (IWorkContextScope scop = UnityTool.GetCreateChildContainer(ref whconfig))
            {
                Quantum.Framework.IWmsWorkContext wokcontext = scop.WorkContext as Quantum.Framework.IWmsWorkContext;

                // The overload takes its arguments in a different order: isTrackReceipt comes
                // before whconfig, and days comes last.
                return this.CreateInventoryInvoiceTrackReceipt(hissearchParameters, wokcontext, isTrackReceipt, whconfig, days);
            }
        }

        /// <summary>
        /// Reads every row of searchSql in pages of pageSize rows and returns them in query order.
        /// An empty first page returns an empty list, not null.
        /// </summary>
        private List<InventoryHistoryQueryDTO> GetInventoryHistorieDatas(CrudRepositoryBase repo, string searchSql)
        {
            // Page size for each query. The end-of-data check below repeats the literal 10000, so
            // both values must change together.
            int pageSize = 10000;
            int booksIndex = 1;
            var datas = new List<InventoryHistoryQueryDTO>();
            while (true)
            {
                // Appends a LIMIT offset,count clause, so searchSql must not already end with its
                // own LIMIT. For example, booksIndex 3 gives "LIMIT 20000,10000".
                string sql = string.Format("{0} LIMIT {1},{2}", searchSql, (booksIndex - 1) * pageSize, pageSize);
                var books = repo.SqlQuery<InventoryHistoryQueryDTO>(sql);
                // A null or empty page ends the loop. This is the only exit when the total row
                // count is an exact multiple of 10000, because that case needs one extra query
                // that returns nothing.
                if (books == null || books.Count == 0)
                {
                    break;
                }
                datas.AddRange(books);
                // A short page is the last one. With 25000 rows, the pages hold 10000, 10000 and
                // 5000 rows, and the loop stops after three queries.
                if (books.Count < 10000)
                {
                    break;
                }
                booksIndex += 1;
            }
            return datas;
        }

    }
}
