/*
 * Allocates stock to selected lines of an internal transfer order and reports one SyncResult per
 * line plus header-level failures. TransferDetailAllocate picks the still-open lines, groups them
 * by SKU, and runs TransferSaveAllocate once per group through MultiTaskFactory.
 * TransferSaveAllocate handles each line in its own child container, unit of work and database
 * transaction, checks its lot attributes, then calls InvFunction.ExecuteTransferAllocate. After
 * all groups return, the header method writes an operation log and updates the transfer's status
 * to Allocated.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Handlers;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService.RoleManage;
using SCM.RoleManage.Contract.IService;
using SCM.RoleManage.DTO;
using SCM.RoleManage.DTO.ParamDto;
using SCM.RoleManage.DTO.RetDto;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.FormDTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.ParamDto;
using SCM.WMS7.DTO.RetDto;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.MSSQL;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using static SCM.WMS7.Service.IService.IReceiptOrderService;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {

        /// <summary>
        /// 内部调拨单分配
        /// </summary>
        /// <returns></returns>
        public List<SyncResult> TransferDetailAllocate(string transferid, string lineids)
        {

            List<SyncResult> ls = new List<SyncResult>();
            var _r = UnityTool.GetUnityContainer();
            var XTransferDetailRepository = _r.Resolve<CrudRepository<SCM.WMS7.Model.Models.inv_transfer_detail>>();
            var XInvFunction = _r.Resolve<SCM.WMS7.Service.Inv.InvFunction>();
            var XTransferRepository = _r.Resolve<CrudRepository<SCM.WMS7.Model.Models.inv_transfer>>();
            var XInvCommonMethod = _r.Resolve<WMS7.Service.Inv.InvCommonMethod>();
            var XUow = _r.Resolve<UnitOfWork<scmwmsContext>>();
            // Empty entries are dropped, so "1,,2" yields 1 and 2. A non-numeric id throws here,
            // before the try, so the caller gets the exception instead of a SyncResult.
            var listKey = lineids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList().Select(s => decimal.Parse(s)).ToList();
            try
            {
                var wh = _r.Resolve<WHConfigQueryDTO>();
                //分配前检查，检查是否有拣货任务在执行
                CheckWavePickTaskDoing(_r);

                // The status check is skipped only for TRANSFER_TYPE_SC "InvMove"; every other
                // type must pass CheckInvTransferStatus for Allocated first.
                if (XTransferRepository.GetByID(transferid).TRANSFER_TYPE_SC != "InvMove")
                {
                    XInvCommonMethod.CheckInvTransferStatus(_r, transferid, InvTransferStatus.Allocated);

                }


                // Only lines with quantity left to allocate qualify. With TRANSFER_QTY 10,
                // TRANSFER_CONFIRM_QTY 3 and TRANSFER_ALLOCATED_QTY 5, 5 < 7 includes the line; at
                // 7 allocated it is skipped.
                var list = XTransferDetailRepository.GetByQuery(s => s.TRANSFER_ID == transferid
                && (listKey.Contains(s.LINE_ID)) && s.TRANSFER_ALLOCATED_QTY < (s.TRANSFER_QTY - s.TRANSFER_CONFIRM_QTY)).ToList();

                List<string> skuids = list.Select(s => s.SKU_ID).Distinct().ToList();

                List<SaveDelegate> delList = new();
                List<object> objList = new();
                foreach (var item in skuids)
                {
                    // TRANSFER_ID is a string, so appending LINE_ID produces text and the ordering
                    // is a string comparison, not a numeric one.
                    var ls2 = list.Where(w => w.SKU_ID == item).OrderByDescending(o => o.TRANSFER_ID + o.LINE_ID).ToList();
                    var deleg = new SaveDelegate(TransferSaveAllocate);
                    objList.Add(ls2);
                    delList.Add(deleg);
                }

                // Each entry of objList is one SKU's list of lines and reaches
                // TransferSaveAllocate as obj, so different SKUs may be allocated in parallel
                // while the lines of one SKU are processed one after another.
                ls = MultiTaskFactory.GetResult<object, SyncResult>(CommonMethod.ThreadExecLimit<inv_transfer_detail>(objList, true),
                    (obj, index) => TransferSaveAllocate(obj, loginUser, UserContext.GetUserSessionID(), wh));

                // An empty result means no line was processed, for example when none matched the
                // query above, so one header-level failure is reported instead.
                if (ls.Count == 0)
                {
                    ls.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = transferid,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = "VAS_000283".R()
                    });
                }


                //更新调拨单状态

                var Tstatus = CommonMethod.ConvertOperationStatus(ls.Where(w => w.IS_OK == "Y").Count(), ls.Where(w => w.IS_OK == "N").Count());
                // The status and the log text both come from the counts of "Y" and "N" results
                // gathered so far. This logging happens before the header status update below.
                _operationLogProcessor.UdfLog(new UdfOperationInfo
                {
                    BussnessId = transferid,
                    OperationModule = OperationModule.TRANSFER,
                    Status = Tstatus,
                    IsCommit = true,
                    OperationLog = string.Format("#明细分配##成功#:{0}#失败#:{1}", ls.Where(w => w.IS_OK == "Y").Count(), ls.Where(w => w.IS_OK == "N").Count())
                });


                // A non-empty return value is treated as an error message and is added as an extra
                // failure. The per-line results stay as they are.
                var ms = XInvFunction.UpdateInvTransferStatus(transferid, InvTransferStatus.Allocated);



                if (!string.IsNullOrEmpty(ms))
                {
                    ls.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = transferid,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = "VAS_000273".R() + "," + "VAS_000274".R() + ":" + ms
                    });
                }
            }
            catch (Exception ex)
            {
                //尽量把整体状态设置。
                ls.Add(new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = transferid,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = "VAS_000277".R() + ":" + ex.Message
                });
            }

            // On an exception, the per-line results already collected are kept, and the
            // header-level failure from the catch block is added to them.
            return ls;
        }

        /// <summary>
        /// Runs from the MultiTaskFactory callback. obj must be a List&lt;inv_transfer_detail&gt;,
        /// and lines are handled strictly in list order, each committed or rolled back on its own.
        /// </summary>
        public List<SyncResult> TransferSaveAllocate(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh = null)
        {
            List<SyncResult> ls = new List<SyncResult>();
            List<inv_transfer_detail> items = obj as List<inv_transfer_detail>;
            // Sets the passed login user and session id as the logical user, so code resolved
            // below runs as the caller.
            SCM.WMS7.Service.Common.CommonMethod.SetLogicalLoginUser(loginUser, userssid);

            foreach (var item in items)
            {
                string transactionId = string.IsNullOrEmpty(item.TRANSACTION_ID) ? LogEx.GetTransactionId() + "-" + item.LINE_ID : item.TRANSACTION_ID;
                // ExecuteTransferAllocate adds log entries under this key. The background logging
                // step below then writes them.
                Dictionary<string, List<string>> dicLogBusinessList = new Dictionary<string, List<string>>();
                dicLogBusinessList.Add(transactionId, new List<string>());

                // A child scope per line gives the line its own unit of work and context, so a
                // failure here rolls back only this line.
                using (var scope = UnityTool.GetCreateChildContainer(ref wh))
                {
                    var r = scope.WorkContext as IWmsWorkContext;
                    var work = r.Resolve<InvFunction>();
                    var uow = r.Resolve<UnitOfWork<scmwmsContext>>();
                    var to = uow.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                    try
                    {
                        // The line is read again by transfer and line id, so the lot check below
                        // uses the stored row rather than the item passed in.
                        var ll = _repo.GetByQuery<inv_transfer_detail>(s => s.TRANSFER_ID == item.TRANSFER_ID && s.LINE_ID == item.LINE_ID);
                        var cache = r.Resolve<CacheOwnerInfo>();

                        //检查数据
                        if (ll.Count() > 0)
                        {

                            var skus = ll.Select(s => s.SKU_ID).Distinct().ToArray();

                          

                            var owner_id = ll.First().OWNER_ID;
                            var sku_owner_id = ll.First().SKU_OWNER_ID;
                            // When the line has a SKU owner that differs from the order owner, the
                            // SKU owner's data drives the SKU and lot template lookups.
                            if (!string.IsNullOrWhiteSpace(sku_owner_id) && sku_owner_id != owner_id)
                            {
                                owner_id = sku_owner_id;//库存使用目标单据的货主
                            }
                            cache.AddSkus(owner_id, skus);
                            var tempIds = cache.GetSkus(owner_id).Select(s => s.LOT_TEMPLATE_ID).Distinct().ToArray();
                            cache.AddLotTemplateDetails(tempIds);
                             
                            var lotf = ll.First();

                            var lottemp = cache.GetSku(owner_id, lotf.SKU_ID);
                            // The lot template of the first row's SKU defines which lot attributes
                            // the processor formats.
                            var checkLot = r.Resolve<LotDiffProcessor>().SetPrefix("FROM_", "TO_", "PACK_ID", "SKU_ID")
                                .SetLotTemplate(cache.GetLotTemplateDetails(lottemp.LOT_TEMPLATE_ID))
                                .Format(ll.First());

                            // An empty string from Format counts as a failed lot check and rejects
                            // this line with a BusinessException.
                            if (string.IsNullOrEmpty(checkLot))
                            {
                                throw new BusinessException("InvTransferOrderService_00004".R().FormatStr(item.LINE_ID));
                            }
                        }

                        //执行分配逻辑
                        work.ExecuteTransferAllocate(r, uow, item, loginUser.UserID, dicLogBusinessList, transactionId);

                        // The unit of work saves its changes inside the open database transaction
                        // before that transaction commits. Committing only the transaction would
                        // leave the tracked changes unsaved.
                        uow.Commit(true);
                        to.Commit();

                        ls.Add(new SyncResult
                        {
                            WH_ID = item.WH_ID,
                            DATA_ID = item.TRANSFER_ID,
                            DATA_LINE_ID = item.LINE_ID.ToString(),
                            IS_OK = "Y",
                            ERROR_MSG = string.Empty
                        });

                        // Only on success, a fallback message is added so the business log always
                        // has at least one entry for this transaction.
                        if (dicLogBusinessList[transactionId].Any() == false)
                        {
                            dicLogBusinessList[transactionId].Add("没有备货明细暂用库存".R());
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors from Reset or Rollback are only logged at debug level. This keeps
                        // the original exception's message as the line's result.
                        try
                        {
                            uow.Reset();
                            to.Rollback();
                        }
                        catch (Exception e)
                        {
                            LogEx.LogDebug(e.Message);
                        }

                        ls.Add(new SyncResult
                        {
                            WH_ID = item.WH_ID,
                            DATA_ID = item.TRANSFER_ID,
                            DATA_LINE_ID = item.LINE_ID.ToString(),
                            IS_OK = "N",
                            ERROR_MSG = ex.Message
                        });
                    }
                    finally
                    {
                        to.Dispose();
                    }
                    // Business logging runs as a separate task for successful and failed lines
                    // alike. It reads the logical login user that was set at the start of this
                    // method.
                    MultiTaskFactory.RunTask(() =>
                    {

                        CommonMethod.LogBusiness(dicLogBusinessList, UserContext.GetLoginUser(), UserContext.GetUserSessionID());


                    });
                }
            }

            return ls;
        }


    }
}
