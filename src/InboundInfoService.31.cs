/*
 * Records receiving (acceptance) quantities for imported receipt detail rows by splitting them
 * into owner-and-SKU batches and running each batch through ThreadImportReceiving in parallel.
 * Receipts, details and detail lots for every referenced receipt are loaded once, without
 * tracking, and shared read-only by all batches, together with the import setting, the allowed
 * receipt statuses and the warehouse configuration. Receipt ids that succeed are passed in one
 * call to the receipt status update, and the failures come back to the caller as data-and-message
 * pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Quantum.Framework;
using AutoMapper;
using SCM.Contract.WebWork;
using SCM.TMS7.Service;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Outbound.Import;
using SCM.TMS7.DTO;
using SCM.WMS7.Model.ModelsEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.RoleManage.DTO;
using SCM.TMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Relocation;
using static SCM.WMS7.Service.Common.SysCodeSetting;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IInboundInfoService
    {
        /// <summary>;新增入库验收;</summary>
        /// <param name="list">需要新增的数据</param>
        public List<object> newImportReceiving(List<ReceiptDetailHistoryEditDTO> list, string operation)
        {
            // Rows with zero or negative received quantity are dropped before anything else, so
            // they join no batch, snapshot or receipt lookup.
            list = list.Where(n => n.RECEIVED_QTY > 0).ToList();

            List<object> List = new List<object>();
            var wmscontext = UnityTool.GetUnityContainer();
            ReceivingParameter receivingParm = new ReceivingParameter()
            {
                IsReceiptDateOverCurrentDate = true
            };
            var import_setting = wmscontext.Resolve<CrudRepository<import_setting>>();
            var import_setting_detail = wmscontext.Resolve<CrudRepository<import_setting_detail>>();
            var unitwork = wmscontext.Resolve<UnitOfWork<scmwmsContext>>();
            var groupedList = list.GroupBy(n => n.RECEIPT_ID);
            var receiptIds = groupedList.Select(n => n.Key).ToArray();
            // One query per table for all receipt ids replaces per-row lookups inside the worker
            // threads.
            var allReceiptList = unitwork.DataContext.receipts.AsNoTracking().Where(n => receiptIds.Contains(n.RECEIPT_ID)).ToList();
            var allDetails = unitwork.DataContext.receipt_detail.AsNoTracking().Where(n => receiptIds.Contains(n.RECEIPT_ID)).ToList();
            var allDetailLots = unitwork.DataContext.receipt_detail_lot.AsNoTracking().Where(n => receiptIds.Contains(n.RECEIPT_ID)).ToList();

            var setting = CommonMethod.GetImportSetting(import_setting, import_setting_detail, operation);
            // Inserting new data is allowed only when the setting is exactly "Y".
            bool allowInsert = setting.IS_INSERT_DATA == "Y";
            var statusSetting = CacheMethod.GetSysSetting("SYS-10038", wmscontext);
            var allowReceivingStatus = new List<int>();
            // The setting is a comma-separated list of status codes, for example "1,2,x" yields
            // [1, 2] because entries that fail to parse are skipped; a missing or empty value
            // falls back to New only.
            if (statusSetting != null && !string.IsNullOrEmpty(statusSetting.VALUE))
            {
                foreach (var item in statusSetting.VALUE.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList())
                {
                    int temp = 0;
                    if (int.TryParse(item, out temp))
                    {
                        allowReceivingStatus.Add(temp);
                    }
                }
            }
            else
            {
                allowReceivingStatus = new List<int> { ReceiptStatus.New };
            }
            var sysCodeSetting = new SysCodeSetting(RECEIPT_STATUS, null);
            // Keys are the DTO objects themselves, so this snapshot of each row's received
            // quantity can be written back onto the same objects later.
            var details = list.ToDictionary(n => n, n => n.RECEIVED_QTY);

            // Rows for the same owner and SKU stay in one batch, so a single worker handles all of
            // them.
            var skg = list.GroupBy(n => new { n.OWNER_ID, n.SKU_ID });
            var wh = wmscontext.Resolve<WHConfigQueryDTO>();

            List<object> detailGroup = new List<object>();
            foreach (var sku in skg)
            {
                detailGroup.Add(sku.ToList());
            }
            var threadQueue = CommonMethod.ThreadExecLimit<ReceiptDetailHistoryEditDTO>(detailGroup, true, 10);
            var taskThreads = threadQueue.Select(s => s as List<ReceiptDetailHistoryEditDTO>);
            // Login user and session are read here and handed to every batch, since the workers
            // run on other threads.
            var loginUser = UserContext.GetLoginUser();
            var userSessionId = UserContext.GetUserSessionID();
            var results = MultiTaskFactory.GetResult<List<ReceiptDetailHistoryEditDTO>, SyncResult>(taskThreads.ToList(), (item, index) =>
               {
                    // Login user and session are read on the calling thread and passed in, so each
                    // batch gets the caller's identity.
                    return ThreadImportReceiving(item, receivingParm, allReceiptList, allDetails, allDetailLots, allowInsert, allowReceivingStatus, sysCodeSetting,
                       loginUser, userSessionId, wh);
               }, null);
            var errorResults = new List<string>();
            var errorQueue = results.Where(w => w.IS_OK == "N");
            if (errorQueue.Any())
            {
                // Only failures that carry DATA are returned, each as a two-element list of the
                // data and its error message.
                List.AddRange(errorQueue.Where(w => w.DATA != null).Select(s => new List<object> { s.DATA, s.ERROR_MSG }).Distinct().ToList());
            }
            var succAry = results.Where(w => w.IS_OK == "Y");
            if (succAry.Any())
            {
                // Despite its name, this list collects the DATA_ID values of successful batches,
                // which are treated as receipt ids.
                errorResults = errorResults.Union(succAry.Select(s => (string)s.DATA_ID).Distinct().ToList()).ToList();
            }
            //转单据为已验收
            if (errorResults.Any())
            {
                var common = wmscontext.Resolve<InboundCommonMethod>();
                // All successful receipt ids go to the receiving-step status update as one
                // comma-joined string.
                common.UpdateReceiptStatusAsync(String.Join(",", errorResults), ReceiptStep.Receiving, wh, false);
            }
            if (List.Count > 0)
            {
                // When any failure was returned, every remaining input row gets back the received
                // quantity captured before the batches ran.
                foreach (var item in details)
                {
                    item.Key.RECEIVED_QTY = item.Value;
                }
            }
            // An empty list means no batch reported a failure with data.
            return List;
        }
    }
}
