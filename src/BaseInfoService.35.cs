/*
 * Saves a batch of pallet (LPN) lines against inbound receipts inside one database transaction,
 * then bills the equipment lines those pallets name in background tasks once the data is
 * committed. BatchSaveReceiptDetailLpn loads every related row for the batch's LPNs, receipts and
 * locations up front. It checks each input line in order and stops with an "N" result on the first
 * failure. Each line that passes goes to SavePalletizedNoCommit, and the method then updates the
 * receipt detail's quantity and status and the LPN master row. After the loop it recomputes the
 * process step and status of each receipt, commits, and hands the RDL_UDF6 keys to BillEquipment,
 * which prices the matching receipt_equipment_detail rows and tags each receivable it creates with
 * the line and equipment number.
 */
using Microsoft.VisualBasic;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.Enum;
using Quantum.FrameWorkCore.CommonModels.Navigation;
using Quantum.FrameWorkCore.CommonModels.Request;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.GuardEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utilities.CommonUtil.Helper;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WebWork.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DAO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Statistics;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Quantum.Framework;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using SCM.Mobile.DTO;
using SCM.WMS7.DTO.Quartz.WMS;
using Panda.DynamicWebApi;
using SCM.WMS7.DTO.Other.OutAddInterface;
using SCM.WMS7.DTO.Other.NACL;
using SCM.WMS7.DTO.Statistics.Portal;
using Quantum.FrameWorkCore.JsonEx;
using static SCM.WMS7.Service.Tools.CommonFunction;
using SCM.WMS7.DTO.Apply;
using NetTaste;
using SCM.WMS7.DTO.Api.ClientBubbleJson;
using SCM.WMS7.DTO.Api.ClientGroupsJson;
using SCM.WMS7.DTO.Api.ClientJobReassJson;
using SCM.WMS7.DTO.Api.ClientJobStdDetail;
using SCM.WMS7.DTO.Api.ClientJobStdJson;
using SCM.WMS7.DTO.Api.ClientMultistepList;
using SCM.WMS7.DTO.Api.ClientTaskCRUD;
using SCM.WMS7.DTO.Api.ClientTaskCRUD.Response;
using SCM.WMS7.DTO.Api.ClientTaskInfoJson;
using SCM.WMS7.DTO.Api.ClientTaskJson;
using SCM.WMS7.DTO.Api.ClientTaskManagement;
using SCM.WMS7.DTO.Api.NACLCat1STSApItemMoves;
using SCM.WMS7.DTO.Api.NACLReceipt;
using SCM.WMS7.DTO.Api.OtherSys;
using static SCM.WMS7.Service.Tools.NACLClientTool;
using SCM.Contract.Cloud;
using AutoMapper;
using SCM.DynSql.BLL.Tools;
using Dapper;
using SCM.WMS7.DTO.Api.ClientInterface.OutBound.WavePath.Response;
using SCM.WMS7.DTO.Api.OtherSys.RouteOut;
using Aliyun.OSS;
using static SCM.WMS7.Service.Tools.VasUnionTool;
using static SCM.WMS7.Service.Tools.SkuInfoUnionTool;
using static SCM.WMS7.Service.Tools.ReceiptUnionTool;
using static SCM.WMS7.Service.Tools.LpnUnionTool;
using static SCM.WMS7.Service.Tools.FacilityUnionTool;
using NPOI.POIFS.FileSystem;
using SCM.WMS7.DTO.Api.NACLReceipt.Response;
using CommonServiceLocator;
using SCM.WMS7.DTO.Statistics.Portal.Menu;
using SCM.WMS7.DTO.Statistics.Portal.Table;
using SCM.WMS7.EntityMapping;
using NPOI.HPSF;
using Quantum.Framework.Core.StandardLib;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService
    {
        /// <summary>
        /// 批量收货上架
        /// </summary>
        public WebApiResult BatchSaveReceiptDetailLpn(List<ReceiptDetailLpnEditDTO> lpnlist, WHConfigQueryDTO wh)
        {
            // Every collaborator comes from the container built for wh. The unit of work resolved
            // here owns the DataContext that opens the transaction below, and it is passed on to
            // SavePalletizedNoCommit and ReceiptOperationNew so their writes join that
            // transaction.
            var unity = UnityTool.GetUnityContainer(ref wh);
            var crud = unity.Resolve<CrudRepositoryBase>();
            var receiptprocessCRUD = unity.Resolve<InboundInfoService>();
            var inboundCommon = unity.Resolve<InboundCommonMethod>();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var torbezaService = unity.Resolve<ITorbezaService>();
            var loginuser = UserContext.GetLoginUser();
            // Holds the LINE_ID of the first saved detail-LPN row and becomes the ID of the
            // success result. An empty lpnlist skips every loop, commits nothing of note and
            // returns "Y" with a null ID.
            string resultid = null;

            // With automatic change detection off, EF Core does not scan tracked entities for
            // edits on save. Rows changed below are therefore handed to crud.Update, or written by
            // an explicit SQL call, rather than just modified in memory.
            unitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            // The transaction covers every write up to trans.Commit, and the catch block rolls it
            // back. A validation failure returns from inside the try, so the finally block
            // disposes the transaction without committing it, and nothing from the batch is kept.
            var trans = unitOfWork.DataContext.Database.BeginTransaction();
            try
            {
                // The distinct key lists let each table be read once for the whole batch instead
                // of once per line. A duplicated input line still runs through the loop once per
                // occurrence.
                List<string> lpnids = lpnlist.Select(s => s.LPN_ID).Distinct().ToList();
                List<string> receiptids = lpnlist.Select(s => s.RECEIPT_ID).Distinct().ToList();
                List<string> locids = lpnlist.Select(s => s.LOC).Distinct().ToList();
                // These are the process-step rows of every receipt in the batch. The same objects
                // are reused after the loop, both to set the palletizing step's status and to
                // recompute the operation flow.
                var msgid = crud.GetByQuery<receipt_process_list>(q => receiptids.Contains(q.RECEIPT_ID));
                // The batch is rejected when some row is at the palletized step and some row of
                // the batch is in progress with an end date. Both lookups range over all receipts
                // in the batch together, not receipt by receipt.
                var nowprocessModel = msgid.FirstOrDefault(f => f.EXECUTE_RPSTEP_SC == ReceiptStatus.Palletized);
                if (nowprocessModel != null)
                {
                    var receiptProcessList = msgid.FirstOrDefault(f => f.PROCESS_STATUS == DTO.Enum.ProcessStatus.Processing);
                    if (receiptProcessList?.EXECUTE_E_DATE != null)
                    {
                        if (receiptProcessList?.EXECUTE_E_DATE != null)
                        {
                            return new WebApiResult()
                            {
                                EXEC_RESULT = "N",
                                ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000019"), receiptProcessList.EXECUTE_RPSTEP_DESCR),
                            };
                        }
                    }
                }
                // Any inventory row for a requested LPN rejects that line in the loop below.
                var vinlist = crud.GetByQuery<vinventory>(q => lpnids.Contains(q.LPN_ID));
                var detaillpnlist = crud.GetByQuery<receipt_detail_lpn>(q => lpnids.Contains(q.LPN_ID));
                // These are existing detail-LPN rows for a requested LPN whose receipt matches
                // the receipt the batch gives for that same LPN.
                var vlpnlist = detaillpnlist.Where(q => q.RECEIPT_ID == lpnlist.FirstOrDefault(s => s.LPN_ID == q.LPN_ID)?.RECEIPT_ID).ToList();
                var loclist = crud.GetByQuery<location>(q => locids.Contains(q.LOC));
                var lpnlist1 = crud.GetByQuery<lpn>(q => lpnids.Contains(q.LPN_ID));
                var equipment = crud.GetByQuery<receipt_equipment_detail>(q => receiptids.Contains(q.RECEIPT_ID));
                // Receipt details are read without tracking. Their new quantity and status reach
                // the database only through PalletizedUpdateReceiptDetail, which must report
                // exactly one affected row.
                var detaillist = unitOfWork.DataContext.receipt_detail.AsNoTracking().Where(q => receiptids.Contains(q.RECEIPT_ID)).ToList();
                var detaillotlist = crud.GetByQuery<receipt_detail_lot>(q => receiptids.Contains(q.RECEIPT_ID));
                var receiptlist = crud.GetByQuery<receipt>(q => receiptids.Contains(q.RECEIPT_ID));
                var processlist = crud.GetByQuery<receipt_process>(q => receiptids.Contains(q.RECEIPT_ID));

                // SKU, owner and SKU-owner keys are taken from the stored receipt details, not
                // from the input. The owner and rule lookups passed to SavePalletizedNoCommit
                // therefore match the detail line's own values.
                List<string> skuids = detaillist.Select(s => s.SKU_ID).Distinct().ToList();
                List<string> ownerids = detaillist.Select(s => s.OWNER_ID).Distinct().ToList();
                List<string> skuownerids = detaillist.Select(s => s.SKU_OWNER_ID).Distinct().ToList();

                var ownerlist = crud.GetByQuery<owner>(q => ownerids.Contains(q.OWNER_ID));
                // Rules are filtered on OWNER_ID against the details' SKU_OWNER_ID values. They
                // are later paired with a line on SKU_OWNER_ID plus SKU_ID.
                var skuRulelist = crud.GetByQuery<sku_rule>(q => skuownerids.Contains(q.OWNER_ID) && skuids.Contains(q.SKU_ID));

                // Collects LPN master rows created in the loop. They are added in a single
                // AddRange after the loop.
                List<lpn> newlpnlist = new();

                string msgstr = string.Empty;
                // The personnel IDs for the logged-in user are joined with commas and cut to at
                // most 100 characters. For example, IDs P1 and P2 give "P1,P2". The result is
                // stored in RDL_UDF3 on every line, and the cut can end in the middle of an ID.
                var mapipersonellist = torbezaService.GetPersonnelManageDatas(loginuser.UserID, "Y");
                if (mapipersonellist != null && mapipersonellist.Any())
                {
                    msgstr = string.Join(",", mapipersonellist.Select(s => s.PERSONNEL_ID).Distinct().ToArray());
                    if (msgstr.Length > 100)
                    {
                        msgstr = msgstr.Substring(0, 100);
                    }
                }

                // Lines are processed in input order. A failing check returns at once, and earlier
                // lines already passed to SavePalletizedNoCommit are discarded with the
                // uncommitted transaction.
                foreach (var item in lpnlist)
                {
                    if (CommonMethod.CheckIsNull(item.LPN_ID))
                    {
                        return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = C.R("CustomizationWebApiService_000012"), };
                    }
                    // A line ID of zero counts as missing, the same as null.
                    if (item.RECEIPT_LINE_ID == null || item.RECEIPT_LINE_ID == 0)
                    {
                        return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = C.R("CustomizationWebApiService_000024"), };
                    }
                    var receiptModel = receiptlist.FirstOrDefault(f => f.RECEIPT_ID == item.RECEIPT_ID);
                    if (receiptModel == null)
                    {
                        return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = C.R("VAS_000265"), };
                    }
                    if (vinlist.Where(q => q.LPN_ID == item.LPN_ID).Any())
                    {
                        return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = C.R("CustomizationWebApiService_000013"), };
                    }
                    // The location is optional, but when it is given it must exist in the location
                    // table.
                    if (!CommonMethod.CheckIsNull(item.LOC))
                    {
                        if (loclist.FirstOrDefault(f => f.LOC == item.LOC) == null)
                        {
                            return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000015"), item.LOC), };
                        }
                    }
                    //检查外部LPN是否已在库存中存在
                    if (!CommonMethod.CheckIsNull(item.LPN_ID))
                    {
                        // An existing LPN master row blocks the line only while its inventory
                        // quantity is positive. An existing LPN with zero quantity is allowed and
                        // is updated from LPN_DTO further down.
                        var existLpn = lpnlist1.FirstOrDefault(f => f.LPN_ID == item.LPN_ID);
                        //已有LPN且仍有库存时
                        if (existLpn != null && CommonMethod.GetDecValue(existLpn.INV_QTY) > 0)
                        {
                            return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = C.R("CustomizationWebApiService_000016"), };
                        }
                        if (!CommonMethod.CheckIsNull(item.LOC))
                        {
                            if (item.LPN_DTO != null)
                            {
                                if (!string.IsNullOrEmpty(item.LPN_DTO.LPN_ID))
                                {
                                    // The uniqueness rules below run only when a location, an
                                    // LPN_DTO with an LPN_ID, and both LPN_UDF1 and LPN_UDF2 are
                                    // all given.
                                    if (!string.IsNullOrEmpty(item.LPN_DTO.LPN_UDF1)
                                        && !string.IsNullOrEmpty(item.LPN_DTO.LPN_UDF2))
                                    {
                                        var udf1 = item.LPN_DTO.LPN_UDF1;
                                        // PadLeft produces a two-digit form, so "5" becomes "05"
                                        // while "12" stays "12". The queries accept either form,
                                        // so a stored "5" or "05" both match an input of "5".
                                        var completeudf1 = udf1.PadLeft(2, '0');

                                        var udf2 = item.LPN_DTO.LPN_UDF2;
                                        var completeudf2 = udf2.PadLeft(2, '0');

                                        var lpnid = item.LPN_DTO.LPN_ID;
                                        var locid = item.LOC;

                                        //取出其他LPN中包装数量、重量相同且库存数量为0的记录
                                        var lpnlist2 = crud.GetByQuery<lpn>(q => ((q.LPN_UDF1 == udf1 || q.LPN_UDF1 == completeudf1) && (q.LPN_UDF2 == udf2 || q.LPN_UDF2 == completeudf2)) && q.LPN_ID != lpnid && q.INV_QTY == 0);
                                        // For other empty LPNs with the same UDF pair, the line is
                                        // rejected when the number of those IDs found in inventory
                                        // at this location differs from the number found in
                                        // receipt_detail_lpn at this location. For example, if two
                                        // such LPNs are palletized here but only one is in
                                        // inventory, 1 ≠ 2 and the line fails. Only the counts are
                                        // compared, not which IDs appear.
                                        if (lpnlist2.Count > 0)
                                        {
                                            var lpnidlist = lpnlist2.Select(s => s.LPN_ID).Distinct().ToList();
                                            var vinvlist = crud.GetQueryableByQuery<vinventory>(q => q.LOC == locid && lpnidlist.Contains(q.LPN_ID)).Select(s => s.LPN_ID).Distinct().ToList();
                                            var detaillpnlist1 = crud.GetQueryableByQuery<receipt_detail_lpn>(q => lpnidlist.Contains(q.LPN_ID) && q.LOC == locid).Select(s => s.LPN_ID).Distinct().ToList();

                                            if (vinvlist.Count != detaillpnlist1.Count)
                                            {
                                                return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = C.R("CustomizationWebApiService_000017"), };
                                            }
                                        }
                                        //检查该库位是否已存在包装数量及重量相同且有库存的其他LPN
                                        if (crud.GetQueryableByQuery<vinventory>(q => (q.LPN_UDF1 == udf1 || q.LPN_UDF1 == completeudf1) && (q.LPN_UDF2 == udf2 || q.LPN_UDF2 == completeudf2) && q.LOC == locid && q.LPN_ID != lpnid && q.INV_QTY > 0).FirstOrDefault() != null)
                                        {
                                            return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = C.R("CustomizationWebApiService_000018"), };
                                        }
                                    }
                                }
                            }
                        }
                    }
                    var receiptprocessmodel = processlist.FirstOrDefault(f => f.RECEIPT_ID == item.RECEIPT_ID);
                    // When a receipt has no process row, both checks here are skipped. When it has
                    // one, palletizing must be enabled, and a receipt still in New status with the
                    // arrival step enabled is refused.
                    if (receiptprocessmodel != null)
                    {
                        if (!receiptprocessmodel.IS_RECEIPT_PALLETIZED.Equals("Y"))
                        {
                            return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = C.R("CustomizationWebApiService_000025"), };
                        }
                        if (receiptModel.RECEIPT_STATUS_SC.Equals(ReceiptStatus.New) && receiptprocessmodel.IS_RECEIPT_ARRIVAL.Equals("Y"))
                        {
                            return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = C.R("CustomizationWebApiService_000026"), };
                        }
                    }
                    // The target detail line must exist. The owner, SKU owner and SKU on the input
                    // are each compared to it only when they are non-empty, so an empty value is
                    // never checked.
                    var receiptDetailmodel = detaillist.FirstOrDefault(q => q.RECEIPT_ID == item.RECEIPT_ID && q.LINE_ID == item.RECEIPT_LINE_ID);
                    if (receiptDetailmodel == null)
                    {
                        return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = C.R("CustomizationWebApiService_000027"), };
                    }
                    if (!string.IsNullOrEmpty(item.OWNER_ID))
                    {
                        if (receiptDetailmodel.OWNER_ID != item.OWNER_ID)
                        {
                            return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = C.R("CustomizationWebApiService_000028"), };
                        }
                    }
                    if (!string.IsNullOrEmpty(item.SKU_OWNER_ID))
                    {
                        if (receiptDetailmodel.SKU_OWNER_ID != item.SKU_OWNER_ID)
                        {
                            return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = C.R("CustomizationWebApiService_000029"), };
                        }
                    }
                    if (!string.IsNullOrEmpty(item.SKU_ID))
                    {
                        if (receiptDetailmodel.SKU_ID != item.SKU_ID)
                        {
                            return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = C.R("CustomizationWebApiService_000030"), };
                        }
                    }
                    if (!string.IsNullOrEmpty(msgstr))
                    {
                        item.RDL_UDF3 = msgstr;
                    }

                    //明细lpn处理
                    bool isnewdetaillpn = false;
                    // When the batch's receipt already has a detail row for this LPN, that row is
                    // reused. Its stored PACK_ID, PACK_QTY and UOM_ID are copied onto the input
                    // first so the mapping keeps them. The isnewdetaillpn flag is set true on this
                    // reuse path and stays false when a row is built later.
                    var detailLpn = vlpnlist.FirstOrDefault(q => q.RECEIPT_ID == item.RECEIPT_ID && q.LPN_ID == item.LPN_ID);
                    if (detailLpn == null)
                    {
                        // An LPN that already has a detail row under a different receipt is
                        // rejected, and the message names that receipt.
                        var vdetailLpn = detaillpnlist.FirstOrDefault(q => q.LPN_ID == item.LPN_ID);
                        if (vdetailLpn != null)
                        {
                            return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000014"), vdetailLpn.RECEIPT_ID), };
                        }
                    }
                    else
                    {
                        item.PACK_ID = detailLpn.PACK_ID;
                        item.PACK_QTY = detailLpn.PACK_QTY;
                        item.UOM_ID = detailLpn.UOM_ID;
                        detailLpn = CommonMethod.MapData<ReceiptDetailLpnEditDTO, receipt_detail_lpn>(item, detailLpn);
                        isnewdetaillpn = true;
                    }

                    // Logs the input line as JSON. This happens before the weight and date
                    // adjustments below.
                    CommonMethod.InsertTxt($"{C.R("CustomizationWebApiService_000031:")}{JsonConvert.JsonSerializer(item, false)}", "", true);
                    //处理分量批量重量差异
                    decimal lot2 = 0;
                    decimal lot3 = 0;
                    // When both lot attributes parse as numbers and LOT_ATTR02 is positive, the
                    // weight difference is LOT_ATTR03 minus LOT_ATTR02 and the palletized quantity
                    // becomes LOT_ATTR02. For example, "100" and "102.5" give a difference of 2.5
                    // and a quantity of 100. If LOT_ATTR03 fails to parse, neither value is set.
                    if (
                        !string.IsNullOrEmpty(item.LOT_ATTR02) &&
                        !string.IsNullOrEmpty(item.LOT_ATTR03) &&
                        decimal.TryParse(item.LOT_ATTR02, out lot2) &&
                        lot2 > 0 &&
                        decimal.TryParse(item.LOT_ATTR03, out lot3))
                    {
                        item.WEIGHT_DIFFERENCE = lot3 - lot2;
                        //计算分量数量
                        item.PALLETIZED_QTY = lot2;
                    }

                    if (string.IsNullOrEmpty(item.RDL_UDF4))
                    {
                        if (!string.IsNullOrEmpty(item.RDL_UDF6))
                        {

                            decimal equipmentlineid = 0;
                            decimal.TryParse(item.RDL_UDF6.Split('-').FirstOrDefault(), out equipmentlineid);
                            if (equipmentlineid > 0)
                            {
                                var equipmentvalue = equipment.FirstOrDefault(f => f.RECEIPT_ID == item.RECEIPT_ID && f.LINE_ID == equipmentlineid);
                                if (equipmentvalue != null)
                                {
                                    if (equipmentvalue.ACTUAL_ARRIVAL_DATE != null)
                                    {
                                        if (equipmentvalue.ACTUAL_ARRIVAL_DATE != DateTime.MinValue)
                                        {
                                            item.RDL_UDF4 = equipmentvalue.ACTUAL_ARRIVAL_DATE.Value.ToString("yyyy-MM-dd");
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // The LPN's two UDF values are copied into RDL_UDF9 and RDL_UDF10 only when
                    // both are present.
                    if (item.LPN_DTO != null)
                    {
                        if (!string.IsNullOrEmpty(item.LPN_DTO.LPN_UDF1) && !string.IsNullOrEmpty(item.LPN_DTO.LPN_UDF2))
                        {
                            item.RDL_UDF9 = item.LPN_DTO.LPN_UDF1;
                            item.RDL_UDF10 = item.LPN_DTO.LPN_UDF2;
                        }
                    }
                    // A brand-new detail row is mapped from the input here, after all the
                    // adjustments above have been applied to it.
                    if (detailLpn == null)
                    {
                        detailLpn = new receipt_detail_lpn();
                        detailLpn = CommonMethod.MapData<ReceiptDetailLpnEditDTO, receipt_detail_lpn>(item, detailLpn);
                    }

                    // The lot row may be null and is passed on as it is.
                    var detaillotmodel = detaillotlist.FirstOrDefault(q => q.RECEIPT_ID == item.RECEIPT_ID && q.LINE_ID == item.RECEIPT_LINE_ID);

                    // Writes the pallet line without committing; the commit happens after the
                    // loop. The shared detaillpnlist is passed in and summed right after, so the
                    // quantity computed below reflects whatever this call leaves in that list.
                    receiptprocessCRUD.SavePalletizedNoCommit(isnewdetaillpn, receiptModel, receiptDetailmodel, detaillotmodel, receiptprocessmodel, ownerlist.FirstOrDefault(f => f.OWNER_ID == receiptDetailmodel.OWNER_ID), skuRulelist.FirstOrDefault(f => f.OWNER_ID == receiptDetailmodel.SKU_OWNER_ID && f.SKU_ID == receiptDetailmodel.SKU_ID), detailLpn, detaillpnlist, unity, unitOfWork, wh);

                    // Only the first saved line's ID is kept as the result ID.
                    if (string.IsNullOrWhiteSpace(resultid))
                    {
                        resultid = detailLpn.LINE_ID;
                    }

                    if (receiptDetailmodel != null)
                    {
                        // The line's palletized quantity is the sum over its detail-LPN rows in
                        // the list. For example, pallets of 40 and 60 give 100 and set
                        // PartPalletized; a total of 0 resets the line to New. This code never
                        // sets a fully palletized status.
                        var palletizedlist = detaillpnlist.Where(q => q.RECEIPT_ID == detailLpn.RECEIPT_ID && q.RECEIPT_LINE_ID == detailLpn.RECEIPT_LINE_ID).ToList();
                        receiptDetailmodel.PALLETIZED_QTY = palletizedlist.Sum(s => s.PALLETIZED_QTY);
                        if (receiptDetailmodel.PALLETIZED_QTY == 0)
                        {
                            receiptDetailmodel.RECEIPT_STATUS_SC = ReceiptStatus.New;
                        }
                        else
                        {
                            receiptDetailmodel.RECEIPT_STATUS_SC = ReceiptStatus.PartPalletized;
                        }
                        // The SQL helper is chosen by the upper-cased database type. Any row count
                        // other than 1 throws, and the catch block turns that into a rollback and
                        // an "N" result carrying the exception's message.
                        if (unity.Resolve<IOutboundSql>(wh.WH_DATABASE_TYPE.ToUpper()).PalletizedUpdateReceiptDetail(receiptDetailmodel, (decimal)detailLpn.PALLETIZED_QTY) != 1)
                        {
                            throw new BusinessException(C.R("CustomizationWebApiService_000020"));
                        }
                    }

                    // An LPN master row is written only when both the line and its LPN_DTO carry
                    // an LPN ID.
                    if (!string.IsNullOrEmpty(item.LPN_ID) && item.LPN_DTO != null && !string.IsNullOrEmpty(item.LPN_DTO.LPN_ID))
                    {
                        var updatelpn = lpnlist1.FirstOrDefault(f => f.LPN_ID == item.LPN_ID);
                        if (updatelpn == null)
                        {
                            // A new LPN gets STATUS "OK" and IS_ACTIVE "Y". It is also added to
                            // lpnlist1, so a later line in the same batch with the same LPN
                            // updates this object instead of inserting a second one.
                            updatelpn = new lpn();
                            AutoMapperTool.Map(item.LPN_DTO, updatelpn);
                            CommonMethod.ConvertNULL(updatelpn, true);
                            updatelpn.STATUS = "OK";
                            updatelpn.IS_ACTIVE = "Y";
                            //自动填充写入
                            AutoFillModelData(updatelpn);

                            newlpnlist.Add(updatelpn);
                            lpnlist1.Add(updatelpn);
                        }
                        else
                        {
                            // The stored PRINT_RECORD is copied onto the DTO before mapping so the
                            // update does not overwrite it.
                            item.LPN_DTO.PRINT_RECORD = updatelpn.PRINT_RECORD;
                            updatelpn = CommonMethod.MapData<LpnEditDTO, lpn>(item.LPN_DTO, updatelpn);
                            //自动填充写入
                            AutoFillModelData(updatelpn);
                            crud.Update(updatelpn);
                        }

                    }
                }

                // New LPN rows are added in one call and saved by the unit-of-work commit below.
                if (newlpnlist.Count > 0)
                {
                    unitOfWork.DataContext.lpns.AddRange(newlpnlist);
                }

                // These are the same detail objects whose quantities were updated in the loop,
                // plus untouched lines of the same receipts with their loaded quantities. Each
                // receipt total therefore covers all of its lines.
                var palledlist = detaillist.Where(s => receiptids.Contains(s.RECEIPT_ID)).ToList();
                foreach (var item in receiptlist)
                {
                    // A receipt with a positive palletized total marks its palletizing step
                    // Processing, keeps an existing begin date or sets it to now, and clears the
                    // end date. A total of 0 returns the step to New with both dates cleared.
                    var arrivalpickedqty = palledlist.Where(w => w.RECEIPT_ID == item.RECEIPT_ID).ToList().Sum(s => s.PALLETIZED_QTY);
                    var receiptProcessList = msgid.FirstOrDefault(q => q.RECEIPT_ID == item.RECEIPT_ID && q.EXECUTE_RPSTEP_SC == ReceiptStep.Palletized);
                    if (receiptProcessList != null)
                    {
                        if (arrivalpickedqty > 0)
                        {
                            receiptProcessList.PROCESS_STATUS = DTO.Enum.ProcessStatus.Processing;
                            receiptProcessList.EXECUTE_B_DATE = receiptProcessList.EXECUTE_B_DATE == null ? DateTime.Now : receiptProcessList.EXECUTE_B_DATE;
                            receiptProcessList.EXECUTE_E_DATE = null;
                        }
                        else
                        {
                            receiptProcessList.PROCESS_STATUS = DTO.Enum.ProcessStatus.New;
                            receiptProcessList.EXECUTE_B_DATE = null;
                            receiptProcessList.EXECUTE_E_DATE = null;
                        }
                        //自动填充写入
                        AutoFillModelData(receiptProcessList);
                        crud.Update(receiptProcessList);
                    }

                    var receiptprocessmodel = processlist.FirstOrDefault(f => f.RECEIPT_ID == item.RECEIPT_ID);
                    if (receiptprocessmodel != null)
                    {
                        // The operation flow is recomputed from msgid, which now holds the step
                        // rows changed just above.
                        receiptprocessmodel.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(item.RECEIPT_ID, receiptprocessmodel.RECEIPT_OPERATION_FLOW, msgid, "IN", false);
                        crud.Update(receiptprocessmodel);
                    }
                    // The receipt header status follows the same total as the step: New when it is
                    // 0, PartPalletized otherwise.
                    if (arrivalpickedqty == 0)
                    {
                        item.RECEIPT_STATUS_SC = ReceiptStatus.New;
                    }
                    else
                    {
                        item.RECEIPT_STATUS_SC = ReceiptStatus.PartPalletized;
                    }
                    crud.Update(item);
                    // Records an operation entry for the receipt in the same unit of work, so it
                    // commits or rolls back with the batch.
                    inboundCommon.ReceiptOperationNew(item.RECEIPT_ID, string.Empty, "CustomizationWebApiService_000021", string.Empty, "CustomizationWebApiService_000032", unity, unitOfWork, null);

                }
                // The unit of work saves its changes inside the open transaction, and trans.Commit
                // then makes them durable. The saves must come before the commit.
                unitOfWork.Commit(true);
                trans.Commit();
                // Billing is queued only after the commit, so the background work reads committed
                // rows. Each task gets its own context. The equipment keys are gathered from the
                // whole batch, not from the current receipt.
                foreach (var item in receiptids)
                {
                    var equipmentSumkeys = lpnlist.Where(w => !string.IsNullOrEmpty(w.RDL_UDF6)).Select(s => s.RDL_UDF6).Distinct().ToList();
                    if (equipmentSumkeys.Count > 0)
                    {
                        ScopedTask.Run(context =>
                        {
                            this.BillEquipment(equipmentSumkeys, context);
                            // Posts the receipt's attachment through the resolved SQL service, and
                            // also through NACLFunction when the warehouse's MQ_SWITCH is on.
                            context.Resolve<INACLCommonSql>().PostAttachment(item, context);
                            if (wh.MQ_SWITCH)
                            {
                                NACLFunction.PostAttachment(item, wh);
                            }
                        });
                    }
                }

            }
            catch (Exception e)
            {
                // Any exception rolls back all of the batch's writes and is returned as an "N"
                // result with its message instead of being rethrown.
                trans.Rollback();
                return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = e.Message, };
            }
            finally
            {
                // Disposal runs on every exit path, including the early validation returns.
                trans.Dispose();
            }
            // Reached only after a successful commit.
            return new WebApiResult() { EXEC_RESULT = "Y", ID = resultid, };
        }

        /// <summary>
        /// Bills the receipt equipment lines named by the keys "{LINE_ID}-{EQUIPMENT_NO}" (RDL_UDF6) after a pallet
        /// save, as the outbound equipment charge bills a shipping equipment line: the receipt owner's inbound
        /// contract rates are priced on the receipt's pallet lines of that equipment line (receipt_detail_lpn.RDL_UDF6),
        /// and the receivable made carries the line (UDF1) and the equipment number (UDF2). A line that already has
        /// its receivable is not billed again. Works in the background task's own work context.
        /// </summary>
        private void BillEquipment(List<string> equipmentSumKeys, IWmsWorkContext context)
        {
            // Services come from the background task's context, so its reads, billing and commits
            // are separate from the request's finished transaction.
            var repo = context.Resolve<CrudRepositoryBase>();
            var billingService = context.Resolve<BillingService>();
            var unitOfWork = context.Resolve<UnitOfWork<scmwmsContext>>();
            // The part before the first '-' is the equipment line, the rest its equipment number.
            var keys = equipmentSumKeys.Where(k => k.Contains('-')).Select(k => new { Key = k, Line = k.Substring(0, k.IndexOf('-')), No = k.Substring(k.IndexOf('-') + 1) }).ToList();
            var equipmentNos = keys.Select(k => k.No).Distinct().ToList();
            // Equipment rows are loaded by number and then matched on line and number only, not on
            // receipt. Every receipt with such a row is therefore visited.
            var equipments = repo.GetByQuery<receipt_equipment_detail>(e => equipmentNos.Contains(e.EQUIPMENT_NO));
            foreach (var key in keys)
            {
                // A line prefix that is not numeric skips the key.
                if (!decimal.TryParse(key.Line, out var lineId))
                {
                    continue;
                }
                foreach (var ed in equipments.Where(e => e.LINE_ID == lineId && e.EQUIPMENT_NO == key.No))
                {
                    var lineText = ed.LINE_ID.ToString();
                    // An equipment line is skipped when a receivable for its receipt already
                    // carries the same line text and equipment number in UDF1 and UDF2. For
                    // example, a key prefix of "03" parses to 3 and is compared as "3".
                    if (repo.GetByQuery<billing_receivable>(r => r.BILLING_ORDER_ID == ed.RECEIPT_ID && r.RECEIVABLE_UDF1 == lineText && r.RECEIVABLE_UDF2 == ed.EQUIPMENT_NO).Any())
                    {
                        continue;
                    }
                    // Equipment rows whose receipt cannot be found are skipped without billing.
                    var receipt = repo.GetByID<receipt>(ed.RECEIPT_ID);
                    if (receipt == null)
                    {
                        continue;
                    }
                    var receiptDto = WmsAutoMapper.Mapper.Map<receipt, ReceiptEditDTO>(receipt);
                    // The contract is looked up as an inbound receivable for the receipt's SKU
                    // owner. The pricing object, by contrast, is the receipt's OWNER_ID, and its
                    // name is null when that owner row is missing.
                    RateContractType type = new RateContractType();
                    type.BusinessType = BillBusinessType.Inbound;
                    type.TypeSC = BillObjectType.Owner;
                    type.ObjectId = receipt.SKU_OWNER_ID;
                    type.ReceiveType = ReceivableType.Receivable;
                    PriceMethodPara methodPara = new PriceMethodPara();
                    methodPara.PrimaryName = "RECEIPT_ID";
                    methodPara.PrimaryValue = receipt.RECEIPT_ID;
                    // Pricing is limited to this receipt's receipt_detail_lpn rows whose RDL_UDF6
                    // equals the full key, so only the pallets of this equipment line are charged.
                    methodPara.TableName = "receipt_detail_lpn";
                    methodPara.LineFieldName = "RDL_UDF6";
                    methodPara.LineFieldValue = key.Key;
                    methodPara.TypeSC = BillObjectType.Owner;
                    methodPara.ObjectId = receipt.OWNER_ID;
                    methodPara.ObjectName = repo.GetByID<owner>(receipt.OWNER_ID)?.OWNER_NAME;
                    // parm also carries the results back: after the call its OutReceivableId,
                    // ReceivableType and ReceivableInfo are read.
                    BillingChargeParameters parm = new BillingChargeParameters { IsVoucherPersistence = true, IsTakeOne = true, TimePeriod = DateTime.Now };
                    billingService.BuildBillCharge<ReceiptEditDTO>(context, type, methodPara, receiptDto, receipt.EXTERNAL_RECEIPT_ID, string.Empty, parm);
                    // Tags are written only when a receivable ID of type Receivable is returned
                    // along with its object. The duplicate check above looks for UDF1 and UDF2 on
                    // a receivable. Each tagged receivable is committed on its own before the next
                    // equipment line is handled.
                    if (!string.IsNullOrEmpty(parm.OutReceivableId) && parm.ReceivableType == ReceivableType.Receivable && parm.ReceivableInfo?.Receivable != null)
                    {
                        var receivable = parm.ReceivableInfo.Receivable;
                        receivable.RECEIVABLE_UDF1 = lineText;
                        receivable.RECEIVABLE_UDF2 = ed.EQUIPMENT_NO;
                        receivable.RECEIVABLE_UDF3 = key.Key;
                        repo.Update(receivable);
                        unitOfWork.Commit();
                    }
                }
            }
        }
    }
}
