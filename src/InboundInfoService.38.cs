/*
 * Keeps a receipt header's running totals in step with changes to its detail lines, and offers
 * small entry points for cancelling receipts. UpdateReceiptTotalQTY edits the passed receipt in
 * place: it subtracts old line figures and/or adds new ones according to the operation, then calls
 * AutoFillModelData on the receipt. Weight and volume totals join in only when the owner's
 * SYS-10015 setting is "Y". CancelReceipt packs the remark into a UDF DTO and hands off to another
 * overload, and SetCancelBy stores a value in the instance field _cancelBy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using System.Linq.Expressions;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.UserSession;
using Quantum.Applications;
using Quantum.BaseClass.Queue;
using SCM.WMS7.Service.Tools;
using Microsoft.Extensions.Logging;
using System.Data;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO;
using Microsoft.AspNetCore.Http;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using AutoMapper;
using MySqlConnector;
using Quantum.FrameWorkCore.Dapper;
using Panda.DynamicWebApi.Attributes;
using SCM.CommonCore.Cache;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {

        /// <summary>
        /// 计算总预计数量
        /// </summary>
        public void UpdateReceiptTotalQTY(receipt receiptmodel, receipt_detail old_receipt_detailmodel, receipt_detail receipt_detailmodel, string operation, CacheSysSetting sysSetting = null)
        {
            // SYS-10015 is read for the receipt's owner, from the supplied CacheSysSetting when
            // one is given, otherwise through CacheMethod. A null result leaves weight and volume
            // totals unchanged.
            owner_work_setting setting = null;
            if (sysSetting == null)
            {
                setting = CacheMethod.GetSetting("SYS-10015", receiptmodel.OWNER_ID);
            }
            else
            {
                setting = sysSetting.Get(receiptmodel.OWNER_ID, "SYS-10015");
            }

            // The match on operation is exact and case-sensitive. Any other value changes no
            // totals, but AutoFillModelData still runs.
            switch (operation)
            {
                case "insert":
                    // Insert only adds the new line's figures, so old_receipt_detailmodel is not
                    // read here.
                    receiptmodel.TOTAL_EXPECTED_QTY = receiptmodel.TOTAL_EXPECTED_QTY + receipt_detailmodel.EXPECTED_QTY;
                    receiptmodel.TOTAL_RECEIVED_QTY = receiptmodel.TOTAL_RECEIVED_QTY + receipt_detailmodel.RECEIVED_QTY;
                    receiptmodel.TOTAL_REJECTED_QTY = receiptmodel.TOTAL_REJECTED_QTY + receipt_detailmodel.REJECTED_QTY;
                    receiptmodel.TOTAL_AMOUNT = receiptmodel.TOTAL_AMOUNT + receipt_detailmodel.TOTAL_AMOUNT;

                    // Weight and volume are summed only when the setting value is exactly "Y". Any
                    // other value, or no setting, leaves them unchanged.
                    if (setting != null && !string.IsNullOrEmpty(setting.VALUE) && setting.VALUE == "Y")
                    {
                        receiptmodel.TOTAL_GROSS_WGT = receiptmodel.TOTAL_GROSS_WGT + receipt_detailmodel.TOTAL_GROSS_WGT;
                        receiptmodel.TOTAL_NET_WGT = receiptmodel.TOTAL_NET_WGT + receipt_detailmodel.TOTAL_NET_WGT;
                        receiptmodel.TOTAL_VOLUME = receiptmodel.TOTAL_VOLUME + receipt_detailmodel.TOTAL_VOLUME;
                    }
                    break;
                // Update takes the old line's figures out and then adds the new line's. For
                // example, a total received of 10, an old line of 4 and a new line of 6 give 10 -
                // 4 + 6 = 12.
                case "update":
                    // The old expected quantity is subtracted only while the total expected is
                    // above zero. With a total of 0, the new line's expected quantity is added on
                    // top with nothing removed.
                    if (receiptmodel.TOTAL_EXPECTED_QTY > 0)
                        receiptmodel.TOTAL_EXPECTED_QTY = receiptmodel.TOTAL_EXPECTED_QTY - old_receipt_detailmodel.EXPECTED_QTY;
                    receiptmodel.TOTAL_RECEIVED_QTY = receiptmodel.TOTAL_RECEIVED_QTY - old_receipt_detailmodel.RECEIVED_QTY;
                    receiptmodel.TOTAL_REJECTED_QTY = receiptmodel.TOTAL_REJECTED_QTY - old_receipt_detailmodel.REJECTED_QTY;
                    receiptmodel.TOTAL_AMOUNT = receiptmodel.TOTAL_AMOUNT - old_receipt_detailmodel.TOTAL_AMOUNT;

                    // 实际
                    receiptmodel.TOTAL_EXPECTED_QTY = receiptmodel.TOTAL_EXPECTED_QTY + receipt_detailmodel.EXPECTED_QTY;
                    receiptmodel.TOTAL_RECEIVED_QTY = receiptmodel.TOTAL_RECEIVED_QTY + receipt_detailmodel.RECEIVED_QTY;
                    receiptmodel.TOTAL_REJECTED_QTY = receiptmodel.TOTAL_REJECTED_QTY + receipt_detailmodel.REJECTED_QTY;
                    receiptmodel.TOTAL_AMOUNT = receiptmodel.TOTAL_AMOUNT + receipt_detailmodel.TOTAL_AMOUNT;

                    // The same remove-then-add step applies to weights and volume, under the same
                    // "Y" setting.
                    if (setting != null && !string.IsNullOrEmpty(setting.VALUE) && setting.VALUE == "Y")
                    {
                        receiptmodel.TOTAL_GROSS_WGT = receiptmodel.TOTAL_GROSS_WGT - old_receipt_detailmodel.TOTAL_GROSS_WGT;
                        receiptmodel.TOTAL_NET_WGT = receiptmodel.TOTAL_NET_WGT - old_receipt_detailmodel.TOTAL_NET_WGT;
                        receiptmodel.TOTAL_VOLUME = receiptmodel.TOTAL_VOLUME - old_receipt_detailmodel.TOTAL_VOLUME;

                        receiptmodel.TOTAL_GROSS_WGT = receiptmodel.TOTAL_GROSS_WGT + receipt_detailmodel.TOTAL_GROSS_WGT;
                        receiptmodel.TOTAL_NET_WGT = receiptmodel.TOTAL_NET_WGT + receipt_detailmodel.TOTAL_NET_WGT;
                        receiptmodel.TOTAL_VOLUME = receiptmodel.TOTAL_VOLUME + receipt_detailmodel.TOTAL_VOLUME;
                    }
                    break;
                // Delete subtracts the figures of receipt_detailmodel, which here is the line
                // being removed. old_receipt_detailmodel is not read.
                case "delete":
                    receiptmodel.TOTAL_EXPECTED_QTY = receiptmodel.TOTAL_EXPECTED_QTY - receipt_detailmodel.EXPECTED_QTY;
                    receiptmodel.TOTAL_RECEIVED_QTY = receiptmodel.TOTAL_RECEIVED_QTY - receipt_detailmodel.RECEIVED_QTY;
                    receiptmodel.TOTAL_REJECTED_QTY = receiptmodel.TOTAL_REJECTED_QTY - receipt_detailmodel.REJECTED_QTY;
                    receiptmodel.TOTAL_AMOUNT = receiptmodel.TOTAL_AMOUNT - receipt_detailmodel.TOTAL_AMOUNT;

                    if (setting != null && !string.IsNullOrEmpty(setting.VALUE) && setting.VALUE == "Y")
                    {
                        receiptmodel.TOTAL_GROSS_WGT = receiptmodel.TOTAL_GROSS_WGT - receipt_detailmodel.TOTAL_GROSS_WGT;
                        receiptmodel.TOTAL_NET_WGT = receiptmodel.TOTAL_NET_WGT - receipt_detailmodel.TOTAL_NET_WGT;
                        receiptmodel.TOTAL_VOLUME = receiptmodel.TOTAL_VOLUME - receipt_detailmodel.TOTAL_VOLUME;
                    }

                    break;
            }
            // AutoFillModelData runs after every branch, including an unmatched operation, on the
            // updated receipt.
            AutoFillModelData(receiptmodel, null);
        }
    
        /// <summary>
        /// Places the remark in a new ReceiptUdfEditDTO as R_REMARK and delegates to the fuller
        /// CancelReceipt overload. It passes the unity container, false and the reason, and returns
        /// that overload's string result.
        /// </summary>
        public string CancelReceipt(List<object[]> keyValues, string reason = null, string remark = null)
        {
            var loginUser = UserContext.GetLoginUser();
            var unity = UnityTool.GetUnityContainer();
            var uDF = new ReceiptUdfEditDTO();
            uDF.R_REMARK = remark;
            return CancelReceipt(keyValues, unity, false, uDF, reason);
        }

        /// <summary>
        /// Stores the value on the service instance. It stays in _cancelBy until this method is
        /// called again.
        /// </summary>
        public void SetCancelBy(string cancelBy)
        {
            this._cancelBy = cancelBy;
        }
    }
}
