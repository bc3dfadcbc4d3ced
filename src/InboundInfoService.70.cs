/*
 * Reads and updates receipt data for the inbound service. It sets a status column on an LPN row
 * through a parameterized SQL update, and it lists receipt detail rows from the
 * vReceiptDetailLPNList view for one tenant. The full detail list is filled in memory from
 * receipt_detail_lpn and lpn rows: received quantities are totalled per line, an LPN and its
 * location are attached, and the received quantity is capped at the original quantity.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using SCM.Configration.DTO;
using SCM.Contract.Cloud;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Inventory;
using SCM.WMS7.Service.Common.ShipInventory;
using SCM.WMS7.Service.Common.SkuMutex;
using SCM.WMS7.Service.Common.UOM;
using SCM.WMS7.Service.Event;
using SCM.WMS7.Service.Event.Context;
using SCM.WMS7.Service.Event.Entity;
using SCM.WMS7.Service.Event.Entity.Receive;
using SCM.WMS7.Service.Event.Entity.ScanCode;
using SCM.WMS7.Service.Event.Entity.ScanValidation;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inbound.Appointment;
using SCM.WMS7.Service.Inbound.ReceiptProcess;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using static SCM.WMS7.Service.Common.CommonMethod;
using static SCM.WMS7.Service.Inbound.InboundCommonMethod;
using static SCM.WMS7.Service.Tools.MessageTool;
using WH.Config.DTO;
using SCM.WMS7.Model.Enum;
using MySqlConnector;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {

        public void UpdateLpnstatus(string lpnid, string status)
        {
            var crud = new CrudRepositoryBase();
            // A null argument is sent as DBNull, so a null status writes SQL NULL, and a null
            // lpnid matches no row because "= NULL" is never true in SQL.
            crud.ExecuteSqlCommand("update LPN set LPN_RP_GUID_STATUS=@status  where LPN_ID=@lpnid",
                new MySqlParameter("@status", (object)status ?? DBNull.Value),
                new MySqlParameter("@lpnid", (object)lpnid ?? DBNull.Value));
        }

        public List<vReceiptDetailLPNList> GetReceiptLpnDetailListByLineid(decimal lineid, string receiptId, string tenantId = "-1")
        {
            var query = new QueryBuilder<vReceiptDetailLPNList>();
            // Both the receipt and the line must match, so this returns only the LPN rows of a
            // single receipt line for the given tenant.
            query.Query.Where(n => n.RECEIPT_ID == receiptId && n.LINE_ID == lineid);
            query.Query.TenantID = tenantId;
            var result = repository.GetList(query.Query);
            return result;
        }

        #region 入库单明细详情
        /// <summary>
        /// 入库单明细详情
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="tenantId">TenantCode</param>
        /// <returns></returns>
        public List<vReceiptDetailLPNList> GetReceiptLpnDetailList(string receiptId, string tenantId, string keyid = null)
        {
            var query = new QueryBuilder<vReceiptDetailLPNList>();
            query.Query.Where(n => n.RECEIPT_ID == receiptId);
            query.Query.TenantID = tenantId;
            var result = repository.GetList(query.Query);
            var list = result.Where(n => n.RECEIPT_ID == receiptId).ToList();

            var Querylist = repository.GetList(new QueryModel<receipt_detail_lpn>()
            {
                Where = n => n.RECEIPT_ID == receiptId,
                TenantID = tenantId
            });

            // Every lpn row of the tenant is loaded once, so the location lookups inside the loop
            // run in memory instead of one query per line.
            var IDList = repository.GetList(new QueryModel<lpn>() { Where = n => true, TenantID = tenantId });
            foreach (var item in list)
            {
                // The row is marked "active" only when a keyid is given and some
                // receipt_detail_lpn row for this line carries that LPN.
                item.active = Querylist.Any(x => x.LINE_ID == item.LINE_ID && x.LPN_ID == keyid && keyid != null) ? "active" : "";//存在 就刷行
                // Adds up all LPN rows of the line, for example rows of 6 and 7 give 13.
                item.RECEIVED_QTY = Querylist.Where(x => x.LINE_ID == item.LINE_ID).ToList().Sum(y => y.RECEIVED_QTY);
                // Uses the LPN of the first detail row for the line, but only when the line's
                // total received quantity is not zero; a zero total gives an empty LPN.
                item.LPN_ID = Querylist.Where(x => x.LINE_ID == item.LINE_ID).ToList().Sum(y => y.RECEIVED_QTY) != 0 ? Querylist.FirstOrDefault(n => n.RECEIPT_ID == receiptId && n.LINE_ID == item.LINE_ID).LPN_ID : "";
                var aa = item.LPN_ID ?? "";
                if (aa != "")
                {
                    // The location stays empty when the LPN has no row in the tenant's lpn table.
                    item.LOC = IDList.Any(n => n.LPN_ID == aa) ? IDList.FirstOrDefault(n => n.LPN_ID == aa).LOC : "";
                }
                else
                {
                    item.LOC = "";
                }

                item.ORIGINAL_QTY = item.ORIGINAL_QTY ?? 0;
                // Caps received at original: with original 10 and received 13, 10 - 13 <= 0, so
                // received becomes 10; a null original becomes 0 first.
                if ((item.ORIGINAL_QTY - item.RECEIVED_QTY) <= 0)
                {
                    item.RECEIVED_QTY = item.ORIGINAL_QTY;
                }
            }
            return list;
        }
        #endregion 入库单明细详情
    }
}
