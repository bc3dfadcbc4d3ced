/*
 * Deletes inbound receipts by one of two paths. With notManualDelete false, the whole batch goes
 * to ReceiptAppService and any failure rows are raised as one BusinessException. Otherwise each
 * key is loaded and checked against status, QC, inventory-transaction, appointment and serial
 * rules, with failures gathered into aftResult and passing IDs into receipts. Passing receipts get
 * operation and event logs, and then their child tables and header rows are removed by SQL through
 * one shared unit of work and committed together. The first gathered failure is thrown only after
 * that commit.
 */
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Tools;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        #region 删除入库单

        /// <summary>
        /// 删除入库单
        /// </summary>
        /// <param name="keyValues">订单ID</param>
        /// <param name="notManualDelete">不提供页面删除</param>
        /// <returns></returns>
        public void DeleteReceipt(List<object[]> keyValues, IWmsWorkContext unity, bool notManualDelete = false)
        {
            // The default path (notManualDelete false) passes only the first element of each key
            // array, as a string, to the app service. Up to five error messages are joined with
            // ';', so three failing receipts give "msgA;msgB;msgC".
            if (!notManualDelete)
            {
                var deleteResult = unity.Resolve<ReceiptAppService>().DeleteReceipt(keyValues.Select(n => Convert.ToString(n[0])).ToList());
                if (deleteResult.Any(n => n.IS_OK == "N"))
                {
                    throw new BusinessException(String.Join(";", deleteResult.Where(n => n.IS_OK == "N").Select(n => n.ERROR_MSG).Take(5)));
                }
                // Returning here means the per-receipt checks and SQL deletes below run only when
                // notManualDelete is true.
                return;
            }

            var receiptRepository = unity.Resolve<CrudRepository<receipt>>();
            var receiptArrivalRepository = unity.Resolve<CrudRepository<receipt_arrival>>();
            var receiptTransportRepository = unity.Resolve<CrudRepository<receipt_transport>>();
            var receiptTradePartnerRepository = unity.Resolve<CrudRepository<receipt_trade_partner>>();
            var receiptUdfRepository = unity.Resolve<CrudRepository<receipt_udf>>();
            var receiptDetailRepository = unity.Resolve<CrudRepository<receipt_detail>>();
            var receiptDetailLotRepository = unity.Resolve<CrudRepository<receipt_detail_lot>>();
            var receiptDetailLpnRepository = unity.Resolve<CrudRepository<receipt_detail_lpn>>();
            var receiptDetailUdfRepository = unity.Resolve<CrudRepository<receipt_detail_udf>>();
            var receiptProcessRepository = unity.Resolve<CrudRepository<receipt_process>>();
            var receiptProcessListRepository = unity.Resolve<CrudRepository<receipt_process_list>>();
            var invTransRepository = unity.Resolve<CrudRepository<inv_trans>>();
            var appointmentRepository = unity.Resolve<CrudRepository<receipt_appointment_detail>>();
            var serialRepository = unity.Resolve<CrudRepository<receipt_serial_detail>>();

            var logService = unity.Resolve<InboundCommonMethod>();
            var user = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();
            // This unit of work is shared by the operation log writes and the delete commands, so
            // both are committed by the single Commit below.
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            List<string> receipts = new List<string> { };
            // Gathers one failure row per rejected key; rejected keys are skipped and do not stop
            // the loop.
            List<SCM.WMS7.DTO.Other.SyncResult> aftResult = new List<SCM.WMS7.DTO.Other.SyncResult>();
            #region 获取仓库配置
            // Read once before the loop and captured by every background event-log task.
            var whModel = CommonMethod.GetWh(unity);
            #endregion

            foreach (var kv in keyValues)
            {
                string message = string.Empty;
                // The full key array is passed to GetByID, but the receipt ID used later is always
                // kv[0].
                var receiptModel = receiptRepository.GetByID(kv);
                if (receiptModel == null)
                {
                    message = R("VAS_000265");//loc
                    // A missing receipt is the only failure that sets ERROR_MSG_CODE (IN000005);
                    // its WH_ID is empty and DATA_ID comes from the first key element.
                    aftResult.Add(new SCM.WMS7.DTO.Other.SyncResult() { WH_ID = "", DATA_ID = kv.FirstOrDefault().ToString(), IS_OK = "N", ERROR_MSG = message, ERROR_MSG_CODE = "IN000005" });
                    continue;
                }

                // The begin event log is written before any rule is checked, so a receipt rejected
                // below still has a begin entry.
                MessageTool.SaveBeginEventLog("WMS", R("入库单删除"), JsonConvert.JsonSerializer(CommonMethod.MapData<receipt, ReceiptEditDTO>(receiptModel, new ReceiptEditDTO(), null, "", false, false, true, false), false), user, userssid, null, null, null, null, null, true);

                if (!notManualDelete && !receiptModel.RECEIPT_FROM_SC.Equals("FromManual") && !receiptModel.RECEIPT_FROM_SC.Equals("FromImport"))
                {
                    message = R("InboundInfoService_000027");//loc
                    aftResult.Add(new SCM.WMS7.DTO.Other.SyncResult() { WH_ID = receiptModel.WH_ID, DATA_ID = receiptModel.RECEIPT_ID, IS_OK = "N", ERROR_MSG = message });
                    continue;
                }

                // Only receipts still in status New can be deleted.
                if (!receiptModel.RECEIPT_STATUS_SC.Equals(ReceiptStatus.New))
                {
                    message = R("InboundInfoService_000028");//loc
                    aftResult.Add(new SCM.WMS7.DTO.Other.SyncResult() { WH_ID = receiptModel.WH_ID, DATA_ID = receiptModel.RECEIPT_ID, IS_OK = "N", ERROR_MSG = message });
                    continue;
                }
                //分销出来的订单删除会删掉原单子的分销数量
                if (!notManualDelete && !string.IsNullOrEmpty(receiptModel.FROM_WH_ID))
                {
                    message = receiptModel.RECEIPT_ID + R("InboundInfoService_000029");//loc
                    aftResult.Add(new SCM.WMS7.DTO.Other.SyncResult() { WH_ID = receiptModel.WH_ID, DATA_ID = receiptModel.RECEIPT_ID, IS_OK = "N", ERROR_MSG = message });
                    continue;
                }
                //已经质检之后不能再删除订单
                if (!string.IsNullOrEmpty(receiptModel.IS_GENERATE_QC) && receiptModel.IS_GENERATE_QC.Equals("Y"))
                {
                    message = R("InboundInfoService_000030");//loc
                    aftResult.Add(new SCM.WMS7.DTO.Other.SyncResult() { WH_ID = receiptModel.WH_ID, DATA_ID = receiptModel.RECEIPT_ID, IS_OK = "N", ERROR_MSG = message });
                    continue;
                }

                // Any IN-type inventory transaction for this receipt dated on or after the
                // receipt's creation date blocks deletion.
                if (invTransRepository.GetQueryableByQuery(d => d.RECEIPT_ID == receiptModel.RECEIPT_ID && d.TRANS_TYPE == TransType.IN && d.TRANS_DATE >= receiptModel.CREATED_DATE, true).Count() > 0)//loc
                {
                    message = R("InboundInfoService_000031");//loc
                    aftResult.Add(new SCM.WMS7.DTO.Other.SyncResult() { WH_ID = receiptModel.WH_ID, DATA_ID = receiptModel.RECEIPT_ID, IS_OK = "N", ERROR_MSG = message });
                    continue;
                }

                // Appointment detail rows in any status other than 10 block deletion; the serial
                // check below applies the same rule to serial detail rows.
                if (appointmentRepository.GetQueryableByQuery(q => q.RECEIPT_ID == receiptModel.RECEIPT_ID && q.APPOINTMENT_STATUS != 10, true).Count() > 0)
                {
                    message = R("InboundInfoService_000032");//loc
                    aftResult.Add(new SCM.WMS7.DTO.Other.SyncResult() { WH_ID = receiptModel.WH_ID, DATA_ID = receiptModel.RECEIPT_ID, IS_OK = "N", ERROR_MSG = message });
                    continue;
                }
                if (serialRepository.GetQueryableByQuery(q => q.RECEIPT_ID == receiptModel.RECEIPT_ID && q.SERIAL_STATUS != 10, true).Count() > 0)
                {
                    message = R("InboundInfoService_000033");//loc
                    aftResult.Add(new SCM.WMS7.DTO.Other.SyncResult() { WH_ID = receiptModel.WH_ID, DATA_ID = receiptModel.RECEIPT_ID, IS_OK = "N", ERROR_MSG = message });
                    continue;
                }
                // Every failing branch above does continue, so message is always empty at this
                // point and the key is queued for deletion.
                if (string.IsNullOrEmpty(message))
                {
                    receipts.Add(kv[0].ToString());
                }

                // 生成日志
                logService.ReceiptOperationNew(kv[0].ToString(), "", "InboundInfoService_000333", "{1} {2}", "BaseInfoService_000310,InboundInfoService_000333", unity, uow);

                // The closing event log runs in its own scoped task and work context, using the
                // receipt, user, session and warehouse values captured here rather than the
                // request's unit of work.
                ScopedTask.Run(
                    (IWmsWorkContext taskUnity) =>
                    {
                        MessageTool.SaveEventLog("WMS", R("入库单删除"), JsonConvert.JsonSerializer(CommonMethod.MapData<receipt, ReceiptEditDTO>(receiptModel, new ReceiptEditDTO(), null, "", false, false, true, false), false), user, userssid, null, null, null, null, whModel, false, false);//loc
                    });
            }



            // When every key was rejected, no SQL runs and nothing is committed.
            if (receipts.Count > 0)
            {
                // Each command deletes rows whose RECEIPT_ID is in the queued list. Detail LPN,
                // UDF and lot rows go before RECEIPT_DETAIL, the process list before
                // RECEIPT_PROCESS, and the RECEIPT header last.
                var fldName = "RECEIPT_ID";
                //同步SQL
                CommonMethod.ExecuteDeleteSqlCommandInId(uow, "RECEIPT_SERIAL_DETAIL", fldName, receipts);
                CommonMethod.ExecuteDeleteSqlCommandInId(uow, "RECEIPT_APPOINTMENT_DETAIL", fldName, receipts);
                CommonMethod.ExecuteDeleteSqlCommandInId(uow, "RECEIPT_EQUIPMENT_STATUS", fldName, receipts);
                CommonMethod.ExecuteDeleteSqlCommandInId(uow, "RECEIPT_EQUIPMENT_DETAIL", fldName, receipts);
                CommonMethod.ExecuteDeleteSqlCommandInId(uow, "RECEIPT_DETAIL_LPN", fldName, receipts);
                CommonMethod.ExecuteDeleteSqlCommandInId(uow, "RECEIPT_DETAIL_UDF", fldName, receipts);
                CommonMethod.ExecuteDeleteSqlCommandInId(uow, "RECEIPT_DETAIL_LOT", fldName, receipts);
                CommonMethod.ExecuteDeleteSqlCommandInId(uow, "RECEIPT_DETAIL", fldName, receipts);
                CommonMethod.ExecuteDeleteSqlCommandInId(uow, "RECEIPT_UDF", fldName, receipts);
                CommonMethod.ExecuteDeleteSqlCommandInId(uow, "RECEIPT_TRADE_PARTNER", fldName, receipts);
                CommonMethod.ExecuteDeleteSqlCommandInId(uow, "RECEIPT_TRANSPORT", fldName, receipts);
                CommonMethod.ExecuteDeleteSqlCommandInId(uow, "RECEIPT_ARRIVAL", fldName, receipts);
                CommonMethod.ExecuteDeleteSqlCommandInId(uow, "RECEIPT_PROCESS_LIST", fldName, receipts);
                CommonMethod.ExecuteDeleteSqlCommandInId(uow, "RECEIPT_PROCESS", fldName, receipts);
                CommonMethod.ExecuteDeleteSqlCommandInId(uow, "RECEIPT", fldName, receipts);
                // One commit makes the deletes for all passing receipts, plus their operation
                // logs, take effect together.
                uow.Commit(true);
            }
            // The throw comes after the commit, so valid receipts stay deleted in a mixed batch.
            // For keys A (New) and B (not New), A is deleted and the exception carries B's
            // message.
            if (aftResult.Count > 0)
            {
                // Only the first failure's message and code reach the caller; the code is null
                // unless that failure was a missing receipt.
                throw new BusinessException(aftResult[0].ERROR_MSG, aftResult[0].ERROR_MSG_CODE);
            }
        }

        #endregion
    }
}
