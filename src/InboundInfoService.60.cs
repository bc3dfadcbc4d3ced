/*
 * Cancels the receiving of a receipt, either the whole receipt or selected receipt_detail_history
 * rows, and reports each outcome as a SyncResult. CancelReceiving first resolves repositories and
 * helpers from a container tied to the warehouse config. It rejects closed, cancelled, EDI-synced
 * or status-blocked receipts and runs a billing-voucher deletion check. It then groups the history
 * rows by owner and SKU and hands each group to CancelReceivingLines, which shares one list of
 * put-away task details. Afterwards it updates put-away and receiving status, deletes vouchers,
 * clears the billing flag, logs the operation and recomputes receipt dates, and it turns any
 * exception into a failure entry.
 */
using SCM.WMS7.DTO;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{

    /// <summary>
    /// 入库信息服务
    /// </summary>
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {

        /// <summary>
        /// An empty lineid or "0" cancels the whole receipt; otherwise lineid is a comma-separated
        /// list of receipt_detail_history GUIDs. Each early rejection returns exactly one entry
        /// with DATA_ID set to id and IS_OK "N".
        /// </summary>
        public List<SyncResult> CancelReceiving(string id, string lineid, WHConfigQueryDTO wh = null)
        {
            List<SyncResult> resultlist = new List<SyncResult>();
            string msg = string.Empty;

            // wh is passed by reference, so the container lookup may fill it in, and that same wh
            // is then handed to every later billing, status and line-cancel call.
            var unityContainer = UnityTool.GetUnityContainer(ref wh);
            UnitOfWork<scmwmsContext> _unit = unityContainer.Resolve<UnitOfWork<scmwmsContext>>();
            CrudRepository<receipt> _repositoryReceipt = unityContainer.Resolve<CrudRepository<receipt>>();
            CrudRepository<receipt_detail_history> _repositoryRdh = unityContainer.Resolve<CrudRepository<receipt_detail_history>>();
            InboundFunction _inboundServices = unityContainer.Resolve<InboundFunction>();
            InboundCommonMethod _mthodInbound = unityContainer.Resolve<InboundCommonMethod>();

            receipt receiptmodel = new receipt();
            List<receipt_detail_history> rdhmodellist = new List<receipt_detail_history>();

            //检查收货单
            receiptmodel = _repositoryReceipt.GetByID(id);
            // Receipts that are already Closed or Cancelled have nothing left to cancel and are
            // refused before any data is touched.
            if (receiptmodel.RECEIPT_STATUS_SC == CommonStatus.Closed || receiptmodel.RECEIPT_STATUS_SC == CommonStatus.Cancelled)
            {
                msg += C.R("InboundInfoService_000180");
                resultlist.Add(new SyncResult
                {
                    DATA_ID = id,
                    IS_OK = "N",
                    ERROR_MSG = msg
                });
                return resultlist;
            }
            // Receipts flagged as EDI-synced are refused in the same way.
            if (receiptmodel.IS_EDI_SYNC_FLG == "Y")
            {
                msg += C.R("InboundReceivingService_Check4");
                resultlist.Add(new SyncResult
                {
                    DATA_ID = id,
                    IS_OK = "N",
                    ERROR_MSG = msg
                });
                return resultlist;
            }

            //检查当前操作单据是否允许执行
            try
            {
                // CheckReceiptStatus signals a blocked step by throwing, so its message is copied
                // into the failure entry instead of propagating.
                _inboundServices.CheckReceiptStatus(unityContainer, receiptmodel.RECEIPT_ID, ReceiptStep.Receiving, true);
            }
            catch (Exception ex)
            {
                msg += ex.Message;
                resultlist.Add(new SyncResult
                {
                    DATA_ID = id,
                    IS_OK = "N",
                    ERROR_MSG = msg
                });
                return resultlist;
            }

            try
            {
                SearchParameters queryParams = new SearchParameters();
                queryParams.PageInfo.PageSize = 9999;
                // The three conditions share OrGroup "ORDER_ID", so a voucher matches when any one
                // of the three fields equals id. The NotIn condition added next excludes the
                // storage and inbound business types, and the page size of 9999 bounds how many
                // are matched.
                queryParams.QueryModel.Items.Add(new ConditionItem() { Field = "RECEIVABLE_UDF10", Method = QueryMethod.EqualTo, Value = id, OrGroup = "ORDER_ID" });
                queryParams.QueryModel.Items.Add(new ConditionItem() { Field = "PAYABLE_UDF10", Method = QueryMethod.EqualTo, Value = id, OrGroup = "ORDER_ID" });
                queryParams.QueryModel.Items.Add(new ConditionItem() { Field = "BILLING_ORDER_ID", Method = QueryMethod.EqualTo, Value = id, OrGroup = "ORDER_ID" });
                queryParams.QueryModel.Items.Add(new ConditionItem() { Field = "BILLING_BUSINESS_TYPE_SC", Method = QueryMethod.NotIn, Value = new string[] { BillBusinessType.Storage, BillBusinessType.Inbound } });

                //删除计费凭证
                WebApiResult result = unityContainer.Resolve<BillingService>().DeleteVoucherCheck(queryParams, wh);
                // This is only a pre-check run before any line is cancelled; an "N" stops the
                // whole operation with the billing error message.
                if (result.EXEC_RESULT == "N")
                {
                    resultlist.Add(new SyncResult()
                    {
                        DATA_ID = id,
                        IS_OK = "N",
                        ERROR_MSG = result.ERROR_MSG,
                    });
                    return resultlist;
                }

                //Begin:查询收货单实际收货明细
                if (string.IsNullOrEmpty(lineid) || lineid.Equals("0"))
                {
                    //取消整张单据
                    rdhmodellist = _repositoryRdh.GetByQuery(d => d.RECEIPT_ID == id);
                }
                else
                {
                    // For example "g1,g2" yields two GUIDs; because the filter uses Contains, a
                    // repeated GUID selects the same row once.
                    string[] guids = lineid.Split(',');
                    //取消是按照收货行明细的guid取消的
                    rdhmodellist = _repositoryRdh.GetByQuery(d => d.RECEIPT_ID == id && guids.Contains(d.GUID));
                    // The begin event log is written only for line-level cancellation.
                    MessageTool.SaveBeginEventLog("WMS", C.R("取消收货—按收货明细行取消"), new { whid = CommonMethod.GetWhGid(unityContainer), id = id, lineid = lineid }.JsonSerializer(), UserContext.GetLoginUser(), UserContext.GetUserSessionID(), null, null, null, id, null, true);
                }
                //End
                List<putaway_task_detail> cancelTasks = new List<putaway_task_detail>();
                //Begin:同货主同sku的收货明但可能是不同行
                var onwerskulist = rdhmodellist.Select(s => new { ownerId = s.OWNER_ID, skuId = s.SKU_ID }).Distinct().ToList();
                //第一步：按行取消的数据处理逻辑
                Func<object, int, IEnumerable<SyncResult>> method1 = (object item, int index) =>
                {
                    // The batch arrives as an object and the index is ignored; the current login
                    // user and session ID are read here and passed along with the shared task list
                    // and wh.
                    return CancelReceivingLines(item, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), cancelTasks, wh);
                };
                //End

                List<CancelReceivingDelegate> dlgtList = new List<CancelReceivingDelegate>();
                List<object> paramsList = new List<object>();
                List<IAsyncResult> iarList = new List<IAsyncResult>();
                foreach (var item in onwerskulist)
                {
                    var onwerSkulist = rdhmodellist.Where(a => a.OWNER_ID == item.ownerId && a.SKU_ID == item.skuId).ToList();

                    CancelReceivingDelegate cancelDelegate = new CancelReceivingDelegate(CancelReceivingLines);
                    paramsList.Add(onwerSkulist.OrderByDescending(o => o.RECEIPT_LINE_ID).ToList());
                    dlgtList.Add(cancelDelegate);
                }

                // paramsList goes through ThreadExecLimit, each resulting item runs through
                // method1, and all returned SyncResults are appended to resultlist.
                List<SyncResult> p_result = MultiTaskFactory.GetResult(CommonMethod.ThreadExecLimit<receipt_detail_history>(paramsList), method1);

                resultlist.AddRange(p_result);
                //End

                //Begin:更新入库单的上架状态
                if (cancelTasks.Count > 0)
                {
                    var item = cancelTasks.First();
                    // Every loaded history row has RECEIPT_ID equal to id because of the query, so
                    // the first row gives the receipt to update.
                    var receiptId = rdhmodellist.First().RECEIPT_ID;
                    _inboundServices.UpdateReceiptPTStatus(receiptId);//更新入库单的上架状态
                    _mthodInbound.UpdateReceiptStatusAsync(receiptId, ReceiptStep.Putaway, wh);//异步更新单据状态
                }

                //如果收货取消失败，则不会执行此处过账方法
                //End
                if (resultlist.Count > 0)
                {
                    // Voucher deletion and the later status, log and date steps run if at least
                    // one group succeeded, so a partly successful cancel still proceeds.
                    var ret = resultlist.FirstOrDefault(s => s.IS_OK == "Y");
                    if (ret != null)
                    {
                        // The same filter as the pre-check is rebuilt here for the actual
                        // deletion, whose result is not inspected.
                        SearchParameters voucherParams = new SearchParameters();
                        voucherParams.PageInfo.PageSize = 9999;
                        voucherParams.QueryModel.Items.Add(new ConditionItem() { Field = "RECEIVABLE_UDF10", Method = QueryMethod.EqualTo, Value = id, OrGroup = "ORDER_ID" });
                        voucherParams.QueryModel.Items.Add(new ConditionItem() { Field = "PAYABLE_UDF10", Method = QueryMethod.EqualTo, Value = id, OrGroup = "ORDER_ID" });
                        voucherParams.QueryModel.Items.Add(new ConditionItem() { Field = "BILLING_ORDER_ID", Method = QueryMethod.EqualTo, Value = id, OrGroup = "ORDER_ID" });
                        voucherParams.QueryModel.Items.Add(new ConditionItem() { Field = "BILLING_BUSINESS_TYPE_SC", Method = QueryMethod.NotIn, Value = new string[] { BillBusinessType.Storage, BillBusinessType.Inbound } });

                        //删除计费凭证
                        unityContainer.Resolve<BillingService>().DeleteVoucher(voucherParams, wh);

                        #region 取消计费标识
                        if (receiptmodel.IS_BILLING == "Y")
                        {
                            // A child container is used so this flag change is committed through
                            // its own unit of work.
                            using (var unity = UnityTool.GetCreateChildContainer(ref wh))
                            {
                                var crudRepository = unity.Resolve<CrudRepositoryBase>();
                                var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();

                                var receiptModel = crudRepository.GetByID<receipt>(id);
                                if (receiptModel != null)
                                {
                                    receiptModel.IS_BILLING = "N";
                                    unitOfWork.Commit();
                                }
                            }
                        }
                        #endregion

                        // The receiving step status is refreshed after the cancel, alongside the
                        // put-away refresh above.
                        _mthodInbound.UpdateReceiptStatusAsync(receiptmodel.RECEIPT_ID, ReceiptStep.Receiving, wh);
                        var lineIdList = rdhmodellist.Select(s => s.RECEIPT_LINE_ID).Distinct().ToList();

                        // The distinct line IDs are joined, for example "1,3", and then followed
                        // by "{1},{2}"; the last argument holds two comma-separated resource keys.
                        ReceiptOperationNew(receiptmodel.RECEIPT_ID, "BaseInfoService_000062", string.Join(",", lineIdList.ToArray()) + "{1},{2}", "VAS_001310,InboundInfoService_000226", wh);
                        // Date recomputation runs only for line-level cancellation.
                        if (!string.IsNullOrEmpty(lineid) && !lineid.Equals("0"))
                        {
                            //当行取消的时候更新状态
                            using (var unity = UnityTool.GetCreateChildContainer(ref wh))
                            {
                                var crudRepository = unity.Resolve<CrudRepositoryBase>();
                                var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
                                var linelist = rdhmodellist.Select(s => s.RECEIPT_LINE_ID).Distinct().ToList();
                                var rdList = crudRepository.GetByQuery<receipt_detail>(q => q.RECEIPT_ID == receiptmodel.RECEIPT_ID);
                                var rdlist = rdList.Where(w => linelist.Contains(w.LINE_ID)).ToList();
                                // All history rows for the affected lines are reloaded in the
                                // child container so the dates are computed from what remains
                                // after the cancel.
                                var rdhList = crudRepository.GetByQuery<receipt_detail_history>(q => q.RECEIPT_ID == receiptmodel.RECEIPT_ID && linelist.Contains(q.RECEIPT_LINE_ID));
                                foreach (var item in rdlist)
                                {
                                    var itemList = rdhList.Where(w => w.RECEIPT_ID == receiptmodel.RECEIPT_ID && w.RECEIPT_LINE_ID == item.LINE_ID).ToList();
                                    // FIRST_RECEIPT_DATE is filled from the earliest history row
                                    // only when it is null or DateTime.MinValue; RECEIPT_DATE is
                                    // always reset to the latest row.
                                    if (item.FIRST_RECEIPT_DATE == null || item.FIRST_RECEIPT_DATE == DateTime.MinValue)
                                    {
                                        item.FIRST_RECEIPT_DATE = itemList.Min(m => m.FIRST_RECEIPT_DATE);
                                    }
                                    item.RECEIPT_DATE = itemList.Max(m => m.RECEIPT_DATE);
                                    crudRepository.Update(item);
                                }
                                var master = crudRepository.GetByID<receipt>(receiptmodel.RECEIPT_ID);
                                if (master != null)
                                {
                                    // rdList holds the same objects updated in the loop, so the
                                    // receipt date becomes the latest non-null line date including
                                    // the new values, and EXPENSE_CHARGE_DATE is set to match.
                                    master.RECEIPT_DATE = rdList.Where(w => w.RECEIPT_DATE != null).Max(m => m.RECEIPT_DATE);
                                    master.EXPENSE_CHARGE_DATE = master.RECEIPT_DATE;
                                    crudRepository.Update(master);
                                }
                                // One commit saves the line updates and the master update
                                // together.
                                unitOfWork.Commit();
                            }
                        }
                    }
                }
                // For PI01 receipts an event log is written from a ScopedTask; the warehouse model
                // is read beforehand, outside the task.
                if (receiptmodel.RECEIPT_TYPE_SC == "PI01")//成套取消收获操作写日志
                {
                    var whModel = CommonMethod.GetWh(unityContainer);
                    ScopedTask.Run(taskUnity =>
                    {
                        var receiptId = rdhmodellist.FirstOrDefault().RECEIPT_ID;
                        // Only LPN_IDs that are non-empty after GetRealString are joined with
                        // commas.
                        var detailIds = string.Join(',', rdhmodellist.Where(x => !string.IsNullOrEmpty(CommonMethod.GetRealString(x.LPN_ID))).Select(x => x.LPN_ID));
                        var whGid = whModel.WH_GID;
                        MessageTool.SaveEventLog("WMS", "成套取消收货", new { RECEIPT_ID = receiptId, DETAIL_GUIDS = detailIds, WH_GID = whGid }.JsonSerializer(), Utility.GetLoginUser(), Utility.GetUserSessionID(), null, null, whGid, receiptId, whModel);
                    });
                }

                // The list can mix successes and failures from different owner/SKU groups.
                return resultlist;
            }
            catch (Exception ex)
            {
                // An exception appends one failure entry but keeps any results already collected,
                // so earlier successes are still returned.
                resultlist.Add(new SyncResult
                {
                    DATA_ID = id,
                    IS_OK = "N",
                    ERROR_MSG = ex.Message
                });

                return resultlist;
            }
        }
    }
}
