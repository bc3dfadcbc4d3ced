/*
 * Cancels and confirms put-away of finished value-added-service lines, and prepares the shared
 * state for batch put-away. DetailCancelPutaway undoes Processing put-away rows: it lowers the
 * finish line's put-away quantity, posts a reversing inventory entry and deletes each row, then
 * logs one summary for the order. VasPutawayToConfirm checks the scanned location, then creates
 * Complete put-away rows for whatever remains on the matching finish lines and runs inventory and
 * order updates in one database transaction. The private helpers share _putawayDto, _filter,
 * _vasDetails and _orders: SetFilter and GetVasDetail fill the lines, GetVasOrder and
 * FilterVasOrder derive the orders, and CheckDetails and CheckPutawayQty guard the quantity.
 */
using Dapper;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ConfigurationSection;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.Models;
using SCM.Contract.WMS7.Result;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.ViewDTO;
using SCM.WMS7.DTO.WMS7;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Oa;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.VAS;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using static SCM.WMS7.Service.Common.CommonMethod;

namespace SCM.WMS7.Service
{
    public partial class VasOrderService : BaseVasService, IVasOrderService
    {
        /// <summary>
        /// 取消上架明细
        /// </summary>
        /// <param name="putawayGuids"></param>
        /// <returns></returns>
        public List<SyncResult> DetailCancelPutaway(List<string> putawayGuids)
        {
            List<SyncResult> ResList = new List<SyncResult>();
            // Only rows still in Processing are loaded, so ids of rows in any other status are
            // dropped without a result entry.
            var putawayItems = _repo.GetByQuery<vas_putaway_detail>(p => putawayGuids.Contains(p.VAS_PUTAWAY_GUID) && p.PT_STATUS_SC == PutawayStatus.Processing.ToString()).ToList();
            // The method throws when nothing matches, instead of returning an empty list.
            if (putawayGuids == null || putawayGuids.Count <= 0 || putawayItems == null || putawayItems.Count <= 0)
            {
                throw new BusinessException(C.R("VAS_000323"));
            }
            // Every result and the final log use the order of the first loaded row.
            var vasOrder = GetVasOrderById(putawayItems.First().VAS_ORDER_ID);
            foreach (var putawayItem in putawayItems)
            {
                // Each row has its own try, so a failing row adds an "N" result and the loop goes
                // on to the next row.
                try
                {
                    if (putawayItem.PT_STATUS_SC == PutawayStatus.Complete.ToString() || putawayItem.PT_STATUS_SC == PutawayStatus.Closed.ToString()) { 
                        throw new BusinessException(C.R("VAS_000074"));
                    }
                    // A row with no quantity has nothing to reverse.
                    if (putawayItem.PUTAWAY_QTY<=0)
                    {
                        throw new BusinessException(C.R("VAS_000324"));
                    }
                    var finishDetail = _repo.GetByID<vas_finish_detail>(putawayItem.VAS_FINISH_GUID);
                    var errMsg = string.Empty;
                    // Commit reports failure through errMsg rather than by throwing, so both paths
                    // below must be checked.
                    Commit(() =>
                    {
                        // With finish PUTAWAY_QTY 5, cancelling 2 leaves 3 and status Processing;
                        // cancelling all 5 leaves 0 and status New.
                        finishDetail.PUTAWAY_QTY = finishDetail.PUTAWAY_QTY - putawayItem.PUTAWAY_QTY;
                        finishDetail.PT_STATUS_SC = finishDetail.PUTAWAY_QTY == 0 ? PutawayStatus.New : PutawayStatus.Processing;
                        finishDetail.UPDATED_BY = _user.UserID;
                        finishDetail.UPDATED_DATE = DateTime.Now;
                        _repo.Update(finishDetail);

                        // The inventory procedure takes a putaway_task_detail, so the row is
                        // mapped and its quantity and lots are copied over.
                        var putawayTask = WmsAutoMapper.Mapper.Map<vas_putaway_detail, putaway_task_detail>(putawayItem);
                        putawayTask.PUTAWAY_QTY = putawayItem.PUTAWAY_QTY;
                        putawayTask.TO_LOT = putawayItem.LOT;
                        putawayTask.TO_KEY_LOT = putawayItem.KEY_LOT;
                        putawayTask.SKU_OWNER_ID = putawayTask.OWNER_ID;

                        // The "N" call takes GetDecReduce(0, qty), while VasPutawayToConfirm posts
                        // GetDecValue(qty) for the same operation type.
                        _invTransRecord.ExecuteSpInventory(_unitOfWork, putawayTask, "putaway_task_detail", "N",
                                    InvOperationType.PutawayTask, GetDecReduce(0, putawayItem.PUTAWAY_QTY));

                        // The put-away row is removed inside the same Commit, so it only goes once
                        // the finish line and inventory updates have been made.
                        _repo.Delete(putawayItem);
                    }, out errMsg);
                    if (!string.IsNullOrEmpty(errMsg))
                    {
                        ResList.Add(new SyncResult
                        {
                            WH_ID = vasOrder.WH_ID,
                            DATA_ID = vasOrder.VAS_ORDER_ID,
                            IS_OK = "N",
                            ERROR_MSG = C.R("VAS_000325") + "," + C.R("VAS_000274") + ":" + errMsg
                        });
                    }
                    else
                    {
                        ResList.Add(new SyncResult
                        {
                            WH_ID = vasOrder.WH_ID,
                            DATA_ID = vasOrder.VAS_ORDER_ID,
                            IS_OK = "Y",
                        });
                    }
                }
                catch (Exception ex)
                {
                    ResList.Add(new SyncResult
                    {
                        WH_ID = vasOrder.WH_ID,
                        DATA_ID = vasOrder.VAS_ORDER_ID,
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
            }
            // One log entry for the whole call, with the success and failure counts turned into a
            // status by ConvertOperationStatus.
            Commit(() =>
            {
                var isSuccess = ResList.Where(w => w.IS_OK == "Y").Count();
                var isFail = ResList.Where(w => w.IS_OK == "N").Count();
                var status = CommonMethod.ConvertOperationStatus(isSuccess, isFail);
                _operationLogProcessor.UdfLog(new UdfOperationInfo()
                {
                    BussnessId = vasOrder.VAS_ORDER_ID,
                    OperationModule = OperationModule.VAS,
                    Status = status,
                    OperationLog = $"#VAS_000327#:{ResList.Where(w => w.IS_OK == "Y").Count()},#VAS_000276#{ResList.Where(w => w.IS_OK == "N").Count()}",
                });
            });

            return ResList;
        }


        /// <summary>
        /// 无详情时toconfirm
        /// </summary>
        /// <returns></returns>
        public WebApiResult VasPutawayToConfirm(VasPutawayDetailQueryDTO putawayDto)
        {
            // Checks here return an "N" result instead of throwing, unlike CheckLoc.
            if (string.IsNullOrEmpty(putawayDto.TO_LOC))
            {
                return new WebApiResult()
                {
                    EXEC_RESULT = "N",
                    ERROR_MSG = C.R("VAS_000086")
                };
            }
            var locModel = _repo.Get<location>(q => q.LOC == putawayDto.TO_LOC);
            // The exact-match comparison is repeated after the lookup, so a location returned by
            // Get whose code differs is still rejected.
            if (locModel == null || locModel.LOC != putawayDto.TO_LOC)
            {
                return new WebApiResult()
                {
                    EXEC_RESULT = "N",
                    ERROR_MSG = C.R("VAS_000087")
                };
            }

            // TO_LOC is saved and then cleared so that GetSqlWhereByModel does not filter finish
            // lines by the target location.
            var toloc = putawayDto.TO_LOC;
            putawayDto.TO_LOC = string.Empty;
            var searchParameters = new SearchParameters();
            searchParameters.GetSqlWhereByModel<VasPutawayDetailQueryDTO, vas_finish_detail>(putawayDto);
            // Only finish lines whose put-away status is "10" or "20" are considered.
            searchParameters.QueryModel.Items.Add(new ConditionItem() { Field = "PT_STATUS_SC", Method = QueryMethod.In, Value = new string[] { "10", "20" } });
            var vasDetails = _unitOfWork.DataContext.vas_finish_detail.Where(searchParameters.QueryModel).ToList();
            // Both checks run outside the try blocks, so an exception from FilterCloseOrder or
            // CheckLpnInMutliOrder reaches the caller.
            vasDetails = FilterCloseOrder(vasDetails);
            CheckLpnInMutliOrder(vasDetails, putawayDto.TO_LPN_ID);
            if (vasDetails.Any())
            {
                // Loops over the orders of the matching lines; the transaction block below returns
                // in both its branches.
                foreach (var orderid in vasDetails.Select(s => s.VAS_ORDER_ID).Distinct().ToList())
                {
                    try
                    {
                        var vasOrder = GetVasOrderById(orderid);
                        // Errors from the status check or Init land in the outer catch and come
                        // back as an "N" result.
                        CheckVasOrderStatus(orderid, VasStatus.Putaway, false);
                        Init(orderid);
                        // The Closed check reads _vasOrder, which is read only after Init, so Init
                        // must run first.
                        if (_vasOrder.VAS_STATUS_SC == VasStatus.Closed)
                        { continue; }
                        List<vas_putaway_detail> putawayDetails = new List<vas_putaway_detail>();
                        foreach (var finishDetail in vasDetails)
                        {
                            // Skips lines with nothing finished or nothing left to put away.
                            if (CommonMethod.GetDecReduce(finishDetail.VASED_QTY) == decimal.Zero || (CommonMethod.GetDecReduce(finishDetail.VASED_QTY, finishDetail.PUTAWAY_QTY) == decimal.Zero))
                                continue;
                            // Each line is put away for the remainder. With VASED_QTY 5 and
                            // PUTAWAY_QTY 2, a new line of 3 is recorded and PUTAWAY_QTY becomes 5.
                            var putawayQty = CommonMethod.GetDecReduce(finishDetail.VASED_QTY, finishDetail.PUTAWAY_QTY);
                            finishDetail.PUTAWAY_QTY = finishDetail.VASED_QTY;
                            // LOC, LPN, case and lots come from the finish line, where the
                            // finished goods sit, while TO_LOC is the scanned location; the row is
                            // created already Complete.
                            var putawayItem = new vas_putaway_detail()
                            {
                                WH_ID = finishDetail.WH_ID,
                                VAS_PUTAWAY_GUID = Guid.NewGuid().ToString("N"),
                                VAS_FINISH_GUID = finishDetail.VAS_FINISH_GUID,
                                VAS_ORDER_ID = finishDetail.VAS_ORDER_ID,
                                LINE_ID = Convert.ToDecimal(finishDetail.LINE_ID),
                                PT_STATUS_SC = PutawayStatus.Complete.ToString(),
                                OWNER_ID = finishDetail.OWNER_ID,
                                SKU_ID = finishDetail.SKU_ID,
                                SKU_NAME = finishDetail.SKU_NAME,
                                PUTAWAY_QTY = putawayQty,
                                LOC = finishDetail.TO_LOC,
                                LPN_ID = finishDetail.TO_LPN_ID,
                                CASE_ID = finishDetail.TO_CASE_ID,
                                LOT = finishDetail.TO_LOT,
                                KEY_LOT = finishDetail.TO_KEY_LOT,

                                TO_LOC = toloc,
                                TO_LPN_ID = finishDetail.TO_LPN_ID,
                                TO_CASE_ID = finishDetail.TO_CASE_ID,
                                SKU_OWNER_ID = finishDetail.SKU_OWNER_ID,
                            }.ConvertNULL();
                            // AutoFillModelData runs on the new row before it is added to the
                            // batch.
                            AutoFillModelData(putawayItem);
                            putawayDetails.Add(putawayItem);
                            // The finish line is marked Complete because its PUTAWAY_QTY now
                            // equals VASED_QTY.
                            finishDetail.PT_STATUS_SC = PutawayStatus.Complete;
                        }
                        // The put-away rows, inventory calls, order status and log share one
                        // transaction, so a failure leaves none of them applied.
                        using (var trans = _unitOfWork.DataContext.Database.BeginTransaction())
                        {
                            try
                            {
                                if (putawayDetails.Any())
                                {
                                    _unitOfWork.DataContext.vas_putaway_detail.AddRange(putawayDetails);
                                    // The new rows are also added to PutawayDetails.
                                    PutawayDetails.AddRange(putawayDetails);
                                    foreach (var putaway in putawayDetails)
                                    {
                                        // Each put-away row is mapped to a task row the inventory
                                        // procedure can take, with quantity, lots and owner copied
                                        // explicitly.
                                        var putawayTask = WmsAutoMapper.Mapper.Map<vas_putaway_detail, putaway_task_detail>(putaway);
                                        putawayTask.PUTAWAY_QTY = putaway.PUTAWAY_QTY;
                                        putawayTask.TO_LOT = putaway.LOT;
                                        putawayTask.TO_KEY_LOT = putaway.KEY_LOT;
                                        putawayTask.SKU_OWNER_ID = putaway.OWNER_ID;
                                        // Inventory steps run in this order: the "Y" call for the
                                        // put-away task quantity, a put-away inventory transaction
                                        // with zero as the last argument, then the "N" call as a
                                        // Putaway operation.
                                        _invTransRecord.ExecuteSpInventory(_unitOfWork, putawayTask, "putaway_task_detail", "Y",
                                            InvOperationType.PutawayTask, GetDecValue(putaway.PUTAWAY_QTY));
                                        _invTransRecord.InsertPutawayInvTrans(_unity, _unitOfWork, putawayTask, decimal.Zero);

                                        _invTransRecord.ExecuteSpInventory(_unitOfWork, putawayTask, "putaway_task_detail", "N",
                                            InvOperationType.Putaway, GetDecValue(putaway.PUTAWAY_QTY));
                                    }
                                }

                                // UpdateOrderStatus acts on the order loaded by Init, not on the
                                // local vasOrder.
                                UpdateOrderStatus(VasStatus.Putaway, true);
                                _operationLogProcessor.Log(new OperationInfo()
                                {
                                    BussnessId = vasOrder.VAS_ORDER_ID,
                                    OperationModule = OperationModule.VAS,
                                    Operation = Operation.CreatePutawayTaskAndConfirm
                                });
                                // The unit of work is committed before the database transaction so
                                // its changes fall inside it.
                                _unitOfWork.Commit();
                                trans.Commit();
                                return new WebApiResult()
                                {
                                    EXEC_RESULT = "Y",
                                    ERROR_MSG = C.R("VAS_000090")
                                };
                            }
                            catch (Exception ex)
                            {
                                // Rollback undoes everything written since BeginTransaction, and
                                // the message comes back as an "N" result.
                                trans.Rollback();
                                return new WebApiResult()
                                {
                                    EXEC_RESULT = "N",
                                    ERROR_MSG = ex.Message
                                };
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        return new WebApiResult()
                        {
                            EXEC_RESULT = "N",
                            ERROR_MSG = ex.Message
                        };
                    }
                }
                // Reached only when the loop finishes without returning, which happens when every
                // order was skipped as Closed.
                return new WebApiResult()
                {
                    EXEC_RESULT = "Y",
                    ERROR_MSG = C.R("VAS_000090"),
                };
            }
            else
            {
                // No open finish lines matched the query.
                return new WebApiResult()
                {
                    EXEC_RESULT = "N",
                    ERROR_MSG = C.R("VAS_000091")
                };
            }
        }

        private void CheckLoc()
        {
            // The target location is required before anything else is checked.
            if (string.IsNullOrEmpty(_putawayDto.TO_LOC))
            {
                throw new BusinessException(C.R("VAS_000086"));
            }
            try
            {
                // The entered location is replaced by its database value; any conversion error
                // becomes the same unknown-location message that VasPutawayToConfirm uses.
                _putawayDto.TO_LOC = CommonMethod.CoventLoc2DbValue(_putawayDto.TO_LOC, _unity);
            }
            catch (Exception)
            {
                throw new BusinessException(C.R("VAS_000087"));
            }
        }
               
        private void GetVasOrder()
        {
            // Duplicate order ids are removed so each order is queried once; this needs
            // _vasDetails, so GetVasDetail must run first.
            var orderids = _vasDetails.Select(s => s.VAS_ORDER_ID).ToList().Distinct().ToList();
            _orders = _repo.GetByQuery<vas_order>(n => orderids.Contains(n.VAS_ORDER_ID)).ToList();
        }

        private void FilterVasOrder()
        {
            List<vas_order> filterOrders = new List<vas_order>();
            foreach (var order in _orders)
            {
                // CheckVasOrderStatus runs for every order before the Closed check, and its
                // exceptions are not caught here.
                CheckVasOrderStatus(order.VAS_ORDER_ID, VasStatus.Putaway, false);
                if (order.VAS_STATUS_SC != VasStatus.Closed) { filterOrders.Add(order); }
            }
            // _orders then holds only orders that are not Closed.
            _orders = filterOrders;
        }
        private void GetVasDetail()
        {
            var searchParameters = new SearchParameters();
            // TO_LOC is the target location, not a filter on the finish lines (as in the single put-away).
            CommonMethod.GetSqlWhereByModel<VasPutawayDetailQueryDTO, vas_finish_detail>(searchParameters, _putawayDto, notSearchFeilds: new List<string> { "TO_LOC" });
            // As in VasPutawayToConfirm, only status "10" or "20" lines qualify.
            searchParameters.QueryModel.Items.Add(new ConditionItem() { Field = "PT_STATUS_SC", Method = QueryMethod.In, Value = new string[] { "10", "20" } });
            // Extra conditions given through SetFilter are added only when the filter has items.
            if (_filter != null && _filter.Items != null && _filter.Items.Any())
            {
                searchParameters.QueryModel.Items.AddRange(_filter.Items);
            }
            _vasDetails = _unitOfWork.DataContext.vas_finish_detail.Where(searchParameters.QueryModel).ToList();
            _vasDetails = FilterCloseOrder(_vasDetails);
            // Keeps lines with something left to put away: VASED_QTY 5 and PUTAWAY_QTY 2 stays,
            // while 5 and 5, or 0 and 0, are dropped.
            _vasDetails = _vasDetails.Where(n => n.VASED_QTY > 0 && n.VASED_QTY > n.PUTAWAY_QTY).ToList();
        }
        private void CheckDetails()
        {
            // Throws the same no-lines message that VasPutawayToConfirm returns as a result.
            if (!_vasDetails.Any())
            {
                throw new BusinessException(C.R("VAS_000091"));
            }
        }
        private void UpdateDetailStatus(vas_finish_detail detail, decimal processQty)
        {
            // Example: VASED_QTY 5 and PUTAWAY_QTY 2 with processQty 3 gives 5 and Complete; with
            // processQty 1 it gives 3 and Processing.
            detail.PUTAWAY_QTY = detail.PUTAWAY_QTY + processQty;
            detail.PT_STATUS_SC = detail.VASED_QTY == detail.PUTAWAY_QTY ? PutawayStatus.Complete : PutawayStatus.Processing;
        }

        private void CheckPutawayQty()
        {
            // Adds up the remaining quantity of all loaded lines: remainders 3 and 2 give 5, so a
            // request of 6 throws and a request of 5 passes.
            var qty1 = _vasDetails.Sum(n => n.VASED_QTY - n.PUTAWAY_QTY);
            var qty2 = _putawayDto.PUTAWAY_QTY;
            if (qty1 < qty2)
            {
                throw new BusinessException(C.R("上架数量大于可上架数量"));
            }
        }
        public void SetFilter(QueryModel filter)
        {
            // The filter is read by GetVasDetail, so it must be set before that call to have any
            // effect.
            _filter = filter;
        }
    }

}
