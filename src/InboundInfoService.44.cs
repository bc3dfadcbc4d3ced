/*
 * Moves each listed receipt equipment line between status "30" and status "40". For each receipt
 * id and line id at the same index, it checks the current equipment status and updates the
 * matching receipt_detail_lpn rows, the equipment detail and its status-"40" record. Moving to
 * "40" with lot checking on also passes the lot template data to ChangeClot. Each item's failure
 * is caught, appended to the returned text and logged, and the unit of work is committed only if
 * no item failed.
 */
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore;
using System.Data;
using Dapper;
using Quantum.FrameWorkCore.PageEx;
using SCM.Global.Constant;
using AutoMapper;
using Quantum.FrameWorkCore.Exceptions;
using SCM.WMS7.DTO;
using SCM.RoleManage.IService;
using Quantum.FrameWorkCore.BaseClass.DTO;
using Microsoft.AspNetCore.Http;
using SCM.Contract.Log;
using SCM.LogWrite;
using SCM.WMS7.Service.Tools;
using Quantum.Framework.Core.WorkNet.Framework;
using SCM.Global.ReceiptWorkFlow.Model;
using SCM.Contract.Common;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 入库信息
    /// </summary>
    public partial class InboundInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, SCM.WMS7.Service.IService.IInboundInfoService
    {
        /// <summary>
        /// 设备组板
        /// </summary>
        /// <param name="receiptIds"></param>
        /// <param name="lineIds"></param>
        /// <param name="toStype"></param>
        /// <param name="Ischecklot"></param>
        /// <returns></returns>
        public string EquipmentPalletized(List<string> receiptIds, List<string> lineIds, string toStype,RoleManage.DTO.WHConfigQueryDTO wh=null, bool Ischecklot = true)
        {
            string returnStr = string.Empty;
            // The wh argument is passed by reference to GetUnityContainer and then to every
            // ReceiptOperationNew call, so any change that call makes to it is shared by all
            // items.
            IWmsWorkContext workContext = Tools.UnityTool.GetUnityContainer(ref wh);
            var _userContext = UserContext.GetLoginUser();
            var receiptEquipmentDetailCrud = workContext.Resolve<CrudRepository<receipt_equipment_detail>>();
            var receiptequipmentstatusCrud = workContext.Resolve<CrudRepository<receipt_equipment_status>>();
            var _receiptdetailLpnCrud = workContext.Resolve<CrudRepository<receipt_detail_lpn>>();
            var uow = workContext.Resolve<UnitOfWork<scmwmsContext>>();
            // The target status is trimmed once. Only "30" and "40" get the status precondition,
            // the Y/N flag and the success log; any other value passes with RDL_UDF8 set to an
            // empty string.
            string statusType = toStype.Trim();
            for (int i = 0; i < receiptIds.Count; i++)
            {
                try
                {
                    string receiptId = receiptIds[i].ToString();
                    // lineIds is read by the same index as receiptIds. A missing entry or a value
                    // that does not parse as a decimal throws inside the try, so it becomes an
                    // error for that receipt only.
                    decimal lineid = decimal.Parse(lineIds[i]);
                    var receiptEquipmentDetailMode = receiptEquipmentDetailCrud.GetByID(receiptId, lineid);
                    if (receiptEquipmentDetailMode != null)
                    {
                        // A line may go to "40" only from "30" and back to "30" only from "40";
                        // otherwise the item fails with a formatted message naming the receipt and
                        // line.
                        if (receiptEquipmentDetailMode.EQIPMENT_STATUS != "30" && statusType == "40")
                            throw new Exception(string.Format(C.R("InboundInfoService_000138"), receiptId, lineid));
                        else if (receiptEquipmentDetailMode.EQIPMENT_STATUS != "40" && statusType == "30")
                            throw new Exception(string.Format(C.R("InboundInfoService_000139"), receiptId, lineid));
                        int lineidInt = Convert.ToInt32(receiptEquipmentDetailMode.LINE_ID);
                        var receiptdetaillpnList = _receiptdetailLpnCrud.GetByQuery(q => q.RECEIPT_ID == receiptId && (q.RDL_UDF6 == receiptEquipmentDetailMode.EQUIPMENT_NO || q.RDL_UDF6 == lineidInt + "-" + receiptEquipmentDetailMode.EQUIPMENT_NO));
                        if (receiptdetaillpnList.Count > 0)
                        {
                            // Lot handling runs only when lot checking is on and the line actually
                            // moves from "30" to "40", and only if matching LPN rows exist.
                            if (Ischecklot && receiptEquipmentDetailMode.EQIPMENT_STATUS == "30" && statusType == "40")
                            {
                                // A row's SKU owner id is used when it is not null or empty;
                                // otherwise the row's owner id is used.
                                var ownerids = receiptdetaillpnList.Select(s => !string.IsNullOrEmpty(s.SKU_OWNER_ID) ? s.SKU_OWNER_ID : s.OWNER_ID).Distinct().ToList();
                                var skudis = receiptdetaillpnList.Select(s => s.SKU_ID).Distinct().ToList();
                                var ownerlist = uow.DataContext.owners.AsNoTracking().Where(w => ownerids.Contains(w.OWNER_ID)).ToList();
                                // SKUs are filtered in the database by owner and SKU id, then
                                // reduced in memory to distinct template, SKU and owner triples.
                                var skutemplatelist = uow.DataContext.skus.AsNoTracking().Where(w =>
                                ownerids.Contains(w.OWNER_ID)
                                && skudis.Contains(w.SKU_ID)).ToList().Select(s => new { s.LOT_TEMPLATE_ID, s.SKU_ID, s.OWNER_ID }).Distinct().ToList();
                                var templateids = skutemplatelist.Select(s => s.LOT_TEMPLATE_ID).Distinct().ToList();
                                var templateList = uow.DataContext.lot_template_detail.AsNoTracking().Where(w => templateids.Contains(w.LOT_TEMPLATE_ID)).ToList();
                                List<string> clots = wdt5t4.wdt5t5();
                                // 生成或创建LOT
                                ChangeClot(templateList, receiptdetaillpnList, skutemplatelist, clots);
                            }
                            receiptdetaillpnList.ForEach(f =>
                            {
                                // RDL_UDF8 becomes "Y" for "40", "N" for "30" and empty for any
                                // other target.
                                f.RDL_UDF8 = statusType == "40" ? "Y" : statusType == "30" ? "N" : "";
                                _receiptdetailLpnCrud.Update(f);
                            });
                        }
                        receiptEquipmentDetailMode.EQIPMENT_STATUS = statusType;
                        // The timestamp is set for every target and cleared again when reverting
                        // to "30".
                        receiptEquipmentDetailMode.EQUIPMENT_UDF2 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        if (statusType == "30")
                        {
                            receiptEquipmentDetailMode.EQUIPMENT_UDF2 = null;
                        }
                        AutoFillModelData<receipt_equipment_detail>(receiptEquipmentDetailMode);
                        receiptEquipmentDetailCrud.Update(receiptEquipmentDetailMode);
                        // Only the first status record with STATUS "40" for this receipt line is
                        // touched; if there is none, the status update is skipped.
                        var statusmodel = receiptequipmentstatusCrud.GetByQuery(s => s.RECEIPT_ID == receiptId && s.LINE_ID == lineid && s.STATUS == "40").FirstOrDefault();
                        if (statusmodel != null)
                        {
                            statusmodel.EXECUTE_B_DATE = DateTime.Now;
                            statusmodel.EXECUTE_E_DATE = DateTime.Now;
                            if (statusType == "30")
                            {
                                statusmodel.EXECUTE_B_DATE = null;
                                statusmodel.EXECUTE_E_DATE = null;
                            }
                            statusmodel.EXECUTE_BY = _userContext.UserID;
                            AutoFillModelData<receipt_equipment_status>(statusmodel);
                            receiptequipmentstatusCrud.Update(statusmodel);
                        }
                        // A successful item writes one operation log entry, and the last key
                        // differs by direction.
                        if (statusType == "40")
                        {
                            ReceiptOperationNew(receiptId, "InboundInfoService_000141", string.Empty, "InboundInfoService_000141", wh);
                        }
                        else if (statusType == "30")
                        {
                            ReceiptOperationNew(receiptId, "InboundInfoService_000141", string.Empty, "InboundInfoService_000142", wh);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Each failure appends the receipt id, a localized label and the exception
                    // message to the returned text, with no separator between items.
                    returnStr += receiptIds[i] + "," + C.R("InboundInfoService_000143") + ":" + ex.Message;
                    if (statusType == "40")
                    {
                        ReceiptOperationNew(receiptIds[i], "InboundInfoService_000141", "{1}:" + ex.Message, "InboundInfoService_000143", wh, "BaseInfoService_000216");
                    }
                    else if (statusType == "30")
                    {
                        // The failure log for a revert to "30" passes two comma-joined resource
                        // keys to fill its two placeholders.
                        ReceiptOperationNew(receiptIds[i], "InboundInfoService_000141", "{1}{2}:" + ex.Message, "BaseInfoService_000066,InboundInfoService_000143", wh, "BaseInfoService_000216");
                    }
                }
            }
            // Because the commit depends on an empty result, one failed item leaves every item's
            // changes in uow uncommitted. The caller should treat a non-empty return as failure of
            // the whole batch.
            if (string.IsNullOrEmpty(returnStr))
            {
                uow.Commit();
            }
            return returnStr;
        }
    }
}
