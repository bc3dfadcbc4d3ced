/*
 * Binds a scanned or listed shipping order's reviewed picks to a carrier and equipment for
 * loading, inside one ReadCommitted transaction. RFShippingLoad first runs the shared Init and
 * check steps, which leave the candidate picks in _pickDetails. In serial mode it validates the
 * scanned serial against the shipping serial history and inventory serials, then binds it to one
 * pick. Where the carrier or equipment differs from what the pick already holds, it splits off a
 * new pick row. At the end it marks each pick's load flag, sets the order's load status and writes
 * a log.
 */
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Simple;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound.Review;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service
{
   public partial class ReviewService : BaseService, IReviewService
    {
        /// <summary>
        /// Returns EXEC_RESULT "Y" only after a commit; every rejection returns "N" with a message,
        /// and nothing is written for checks that fail before the transaction starts.
        /// </summary>
        public WebApiResult RFShippingLoad(ShippingReviewApiEditDTO pickDto)
        {
            // A pick must be in one of these review or partial-ship statuses to be loaded; the
            // list is used both for the order check and for the pick filter.
            var statusList = new List<int>()
            {
                OrderStatus.PartReviewed,
                OrderStatus.Reviewed,
                OrderStatus.PartShipped,
            };
            var unitOfWork = _unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
            var query = _unity.Resolve<CrudRepositoryBase>();
            // This check runs before Init, so an order with no id never reaches the shared setup
            // steps.
            if (string.IsNullOrEmpty(pickDto.SHIPPING_ORDER_ID))
            {
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("ReviewService_000082") };
            }
            // These calls run in this order before _pickDetails is read; each step after Init
            // relies on the shared fields it fills.
            Init(pickDto);
            CheckOrderEmpty();
            CheckOrderStatus(statusList);
            // Keeps only picks with a reviewed quantity above zero that are not yet flagged as
            // loaded.
            SetPickDetails(d => statusList.Contains(d.ORDER_STATUS_SC) && (d.REVIEWED_QTY ?? 0) > 0 && d.IS_LOAD == "N");
            SetPickToLpnId();
            FilterPickDetails(true);
            if (!_pickDetails.Any())
            {
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("ReviewService_000083") };
            }
            var whConfig = _unity.Resolve<WHConfigQueryDTO>();
            // Both reads happen before the transaction begins; the serial history objects loaded
            // here are changed in place further down.
            var allserialDetailList = query.GetQueryableByQuery<shipping_serial_detail_history>(s => s.SHIPPING_ORDER_ID == pickDto.SHIPPING_ORDER_ID).ToList();
            var shippingOrderDetailList = query.GetByQuery<shipping_order_detail>(q => q.SHIPPING_ORDER_ID == pickDto.SHIPPING_ORDER_ID, true, false);
            // An early return inside the try exits before Commit, so the changes made up to that
            // point are not committed.
            var tran = unitOfWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
            try
            {
                var savePickList = new List<shipping_pick_detail>();
                var serialError = new List<WebApiResult>();
                var invSerialList = new List<inv_serial>();
                // In serial mode the scan is rejected when any of four conditions holds: the
                // serial has no history row, its first history row is not in Reviewed status, no
                // matching inventory serial exists, or the first inventory serial is New or
                // already flagged as loaded.
                if (!string.IsNullOrEmpty(pickDto.IS_SERIAL) && pickDto.IS_SERIAL == "Y")
                {
                    var serialModelList = allserialDetailList.Where(q => q.SERIAL_NO == pickDto.SERIAL_NO).ToList();
                    if (serialModelList.Count == 0)
                    {
                        return new WebApiResult
                        {
                            EXEC_RESULT = "N",
                            ERROR_MSG = string.Format(C.R("序列号：{0}，未扫描复核"), pickDto.SERIAL_NO)
                        };
                    }
                    if (serialModelList.Count>0 && serialModelList.First().SHIPPING_SERIAL_STATUS != (int)SSHD_SERIAL_STATUS.Reviewed)
                    {
                        return new WebApiResult
                        {
                            EXEC_RESULT = "N",
                            ERROR_MSG = string.Format(C.R("序列号：{0}，已发货"), pickDto.SERIAL_NO)
                        };
                    }
                    // The scanned value is matched against the serial number and against the LPN,
                    // carton, case and lot-attribute columns of inventory serials of the same SKU.
                    invSerialList.AddRange(query.GetQueryableByQuery<inv_serial>(q => q.SKU_ID == pickDto.SKU_ID && (q.SERIAL_NO == pickDto.SERIAL_NO || q.LPN_ID == pickDto.SERIAL_NO || q.CARTON_NUMBER == pickDto.SERIAL_NO || q.CASE_ID == pickDto.SERIAL_NO || q.LOT_ATTR04 == pickDto.SERIAL_NO)).ToList());
                    if (invSerialList.Count == 0)
                    {
                        return new WebApiResult
                        {
                            EXEC_RESULT = "N",
                            ERROR_MSG = string.Format(C.R("序列号：{0}，库存序列号不存在"), pickDto.SERIAL_NO)
                        };
                    }
                    if (invSerialList.Count > 0 && invSerialList.First().SERIAL_STATUS == SCM.WMS7.DTO.Enum.InvSerialStatus.New)
                    {
                        return new WebApiResult
                        {
                            EXEC_RESULT = "N",
                            ERROR_MSG = string.Format(C.R("序列号：{0}，库存序列号未扫描复核"), pickDto.SERIAL_NO)
                        };
                    }
                    // SERIAL_UDF9 "Y" is the flag set further down when a serial is loaded, so a
                    // second scan of the same serial is refused here.
                    if (invSerialList.Count > 0 && invSerialList.First().SERIAL_STATUS == SCM.WMS7.DTO.Enum.InvSerialStatus.WaitingShipping && invSerialList.First().SERIAL_UDF9 == "Y")
                    {
                        return new WebApiResult
                        {
                            EXEC_RESULT = "N",
                            ERROR_MSG = string.Format(C.R("序列号：{0}，已执行了装车操作"), pickDto.SERIAL_NO)
                        };
                    }
                }
                foreach (var orderPickDetailModel in _pickDetails)
                {
                    shipping_pick_detail saveModel = null;
                    var re = shippingOrderDetailList.FirstOrDefault(f => f.LINE_ID == orderPickDetailModel.ORDER_LINE_ID);
                    // A cancelled or closed order line aborts the whole call instead of skipping
                    // the pick.
                    if (new[] { CommonStatus.Cancelled, CommonStatus.Closed }.Contains(re.ORDER_STATUS_SC))
                    {
                        return new WebApiResult
                        {
                            EXEC_RESULT = "N",
                            ERROR_MSG = string.Format(C.R("ReviewService_000084"), orderPickDetailModel.ORDER_LINE_ID)
                        };
                    }
                    // Empty carrier and equipment fields take the request's values, so the
                    // comparison below finds no difference and no split happens for such a pick.
                    if (string.IsNullOrEmpty(orderPickDetailModel.PICK_UDF1))
                    {
                        orderPickDetailModel.PICK_UDF1 = pickDto.CARRIER_ID;
                        orderPickDetailModel.PICK_UDF2 = pickDto.CARRIER_NAME;
                    }
                    if (string.IsNullOrEmpty(orderPickDetailModel.PICK_UDF3))
                    {
                        orderPickDetailModel.PICK_UDF3 = pickDto.EQUIPMENT_NO;
                    }
                    if (!string.IsNullOrEmpty(pickDto.IS_SERIAL) && pickDto.IS_SERIAL == "Y")
                    {
                        // Only history rows still in Reviewed status can be bound; if none remain,
                        // the error is recorded and the next pick is tried.
                        var serialModelList = allserialDetailList.Where(q => q.SERIAL_NO == pickDto.SERIAL_NO).Where(q => q.SHIPPING_SERIAL_STATUS == (int)(SSHD_SERIAL_STATUS.Reviewed)).ToList();
                        if (!serialModelList.Any())
                        {
                            serialError.Add(new WebApiResult
                            {
                                EXEC_RESULT = "N",
                                ERROR_MSG = String.Format(C.R("ReviewService_000085"), pickDto.SERIAL_NO)
                            });
                            continue;
                        }
                        // allQty counts the serials already bound to this pick. For example, with
                        // REVIEWED_QTY 5 and allQty 5, every reviewed unit is already serialized,
                        // so the pick is skipped.
                        var allQty = allserialDetailList.Where(q => q.SDH_GUID == orderPickDetailModel.PICK_ID).Count();
                        if (orderPickDetailModel.REVIEWED_QTY <= allQty)
                        {
                            serialError.Add(new WebApiResult
                            {
                                EXEC_RESULT = "N",
                                ERROR_MSG = string.Format(C.R("ReviewService_000086"), orderPickDetailModel.SKU_ID)
                            });
                            continue;
                        }
                        // A different carrier or equipment splits the pick. The original keeps
                        // allQty as its picked and reviewed quantity and is flagged as loaded,
                        // while a new row with a fresh PICK_ID gets the request's carrier and
                        // equipment. Its quantities come from GetDecReduce applied to the original
                        // values and allQty.
                        if (orderPickDetailModel.PICK_UDF1 != pickDto.CARRIER_ID || orderPickDetailModel.PICK_UDF3 != pickDto.EQUIPMENT_NO)
                        {
                            saveModel = new shipping_pick_detail();
                            saveModel = WmsAutoMapper.Mapper.Map<shipping_pick_detail>(orderPickDetailModel);
                            saveModel.ClearInDtoUserInfo();
                            AutoFillModelData(saveModel);
                            saveModel.PICK_ID = NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_PICK_DETAIL", whConfig);
                            saveModel.PICK_UDF1 = pickDto.CARRIER_ID;
                            saveModel.PICK_UDF2 = pickDto.CARRIER_NAME;
                            saveModel.PICK_UDF3 = pickDto.EQUIPMENT_NO;
                            saveModel.PICKED_QTY = CommonMethod.GetDecReduce(orderPickDetailModel.PICKED_QTY, allQty);
                            saveModel.REVIEWED_QTY = CommonMethod.GetDecReduce(orderPickDetailModel.REVIEWED_QTY, allQty);
                            orderPickDetailModel.PICKED_QTY = allQty;
                            orderPickDetailModel.REVIEWED_QTY = allQty;
                            orderPickDetailModel.IS_LOAD = "Y";
                            // For example, with allQty 2, both quantities are 2, so the pick
                            // becomes Reviewed; with allQty 0 it falls through to Picked.
                            if (orderPickDetailModel.REVIEWED_QTY > 0 && (orderPickDetailModel.REVIEWED_QTY >= orderPickDetailModel.PICKED_QTY))
                            {
                                orderPickDetailModel.ORDER_STATUS_SC = OrderStatus.Reviewed;
                            }
                            else if (orderPickDetailModel.REVIEWED_QTY > 0 && (orderPickDetailModel.REVIEWED_QTY < orderPickDetailModel.PICKED_QTY))
                            {
                                orderPickDetailModel.ORDER_STATUS_SC = OrderStatus.PartReviewed;
                            }
                            else
                            {
                                orderPickDetailModel.ORDER_STATUS_SC = OrderStatus.Picked;
                            }
                        }
                        List<string> serialNOList = new List<string>();
                        // Serials go to the new split row when there is one, otherwise to the
                        // original pick. These objects come from allserialDetailList, so later
                        // counts by SDH_GUID see the new binding.
                        foreach (var serialDetailModel in serialModelList)
                        {
                            if (saveModel!=null)
                            {
                                serialDetailModel.SDH_GUID = saveModel.PICK_ID;
                            }
                            else
                            {
                                serialDetailModel.SDH_GUID = orderPickDetailModel.PICK_ID;
                            }
                            serialDetailModel.ORDER_LINE_ID = orderPickDetailModel.ORDER_LINE_ID.Value;
                            serialDetailModel.SSHD_UDF2 = pickDto.CARRIER_NAME;
                            serialDetailModel.SSHD_UDF3 = pickDto.EQUIPMENT_NO;
                            serialNOList.Add(serialDetailModel.SERIAL_NO);
                            // Without a split, binding stops once the bound count reaches
                            // PICKED_QTY. With PICKED_QTY 1 and three matching history rows, only
                            // the first is bound.
                            if (saveModel == null && serialNOList.Count == orderPickDetailModel.PICKED_QTY)
                            {
                                break;
                            }
                        }
                        if (saveModel != null)
                        {
                            // The split row's status follows the same rule as the original pick:
                            // Reviewed when the reviewed quantity covers the picked quantity,
                            // PartReviewed when it is lower but above zero, and Picked otherwise.
                            if (saveModel.REVIEWED_QTY > 0 && (saveModel.REVIEWED_QTY >= saveModel.PICKED_QTY))
                            {
                                saveModel.ORDER_STATUS_SC = OrderStatus.Reviewed;
                            }
                            else if (saveModel.REVIEWED_QTY > 0 && (saveModel.REVIEWED_QTY < saveModel.PICKED_QTY))
                            {
                                saveModel.ORDER_STATUS_SC = OrderStatus.PartReviewed;
                            }
                            else
                            {
                                saveModel.ORDER_STATUS_SC = OrderStatus.Picked;
                            }
                            savePickList.Add(saveModel);
                        }
                        // Flags the matching inventory serials as loaded, which the earlier
                        // SERIAL_UDF9 check uses to reject a repeat load.
                        if (serialNOList.Any())
                        {
                            invSerialList.Where(w => w.SKU_ID == orderPickDetailModel.SKU_ID && serialNOList.Contains(w.SERIAL_NO)).ForEach(f =>
                            {
                                f.SERIAL_UDF9 = "Y";
                            });
                        }
                        // A row counts as fully loaded when nothing is still allocated, picked
                        // plus shipped equals reviewed, and every reviewed unit has a bound
                        // serial.
                        if (saveModel != null && saveModel.ALLOCATED_QTY == 0 && saveModel.PICKED_QTY + saveModel.SHIPPED_QTY == saveModel.REVIEWED_QTY && saveModel.REVIEWED_QTY == allserialDetailList.Where(w => w.SDH_GUID == saveModel.PICK_ID).Count())
                        {
                            saveModel.IS_LOAD = "Y";
                        }
                        else if (orderPickDetailModel.ALLOCATED_QTY == 0 && orderPickDetailModel.PICKED_QTY + orderPickDetailModel.SHIPPED_QTY == orderPickDetailModel.REVIEWED_QTY && orderPickDetailModel.REVIEWED_QTY == allserialDetailList.Where(w => w.SDH_GUID == orderPickDetailModel.PICK_ID).Count())
                        {
                            orderPickDetailModel.IS_LOAD = "Y";
                        }
                        // If no serial was bound, the loop continues with the next pick. After a
                        // successful bind, earlier errors are discarded and the loop ends.
                        if (!serialNOList.Any())
                        {
                            continue;
                        }
                        // A single scan binds to at most one pick, so errors recorded for earlier
                        // picks no longer apply.
                        serialError.Clear();
                        break;
                    }
                    // Each path of the serial branch ends in continue or break, so these lines run
                    // only without serial mode, where every filtered pick is flagged as loaded.
                    orderPickDetailModel.IS_LOAD = "Y";
                    AutoFillModelData(orderPickDetailModel);
                }
                // Reaching this point with errors in serial mode means the serial was bound to no
                // pick; duplicate messages are merged and nothing is committed.
                if (serialError.Any())
                {
                    return new WebApiResult
                    {
                        EXEC_RESULT = "N",
                        ERROR_MSG = string.Join(",", serialError.Select(s => s.ERROR_MSG).Distinct().ToArray())
                    };
                }
                // New split rows join _allPickDetails so that the load-status check below counts
                // them, and they are added to the context for insert.
                if (savePickList.Any())
                {
                    _allPickDetails.AddRange(savePickList);
                    unitOfWork.DataContext.shipping_pick_detail.AddRange(savePickList);
                }
                // AllLoaded only when every pick has IS_LOAD "Y"; a mix of flags, or an empty list
                // where the distinct count is 0, gives PartLoaded.
                if (_allPickDetails.Select(s => s.IS_LOAD).Distinct().Count() == 1 && _allPickDetails.Select(s => s.IS_LOAD).Distinct().First() == "Y")
                {
                    _shippingOrder.SHIPPING_LOAD_STATUS = (int)EShippingLoadStatus.AllLoaded;
                }
                else
                {
                    _shippingOrder.SHIPPING_LOAD_STATUS = (int)EShippingLoadStatus.PartLoaded;
                }
                
                // The log is written before Commit, so it belongs to the same transaction as the
                // pick changes.
                CreateReviewLoadingLog();
                tran.Commit();
            }
            catch (Exception ex)
            {
                // Any exception undoes all changes in the transaction, and its message is returned
                // as the error.
                tran.Rollback();
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = ex.Message };
            }
            finally
            {
                tran.Dispose();
            }
            return new WebApiResult { EXEC_RESULT = "Y", ERROR_MSG = C.R("ReviewService_000087") };
        }
        /// <summary>
        /// Stores the provider in the dataProvide field used by the other parts of this class.
        /// </summary>
        public void SetLoadDataProvide(ILoadDataProvide dataProvide)
        {
            this.dataProvide = dataProvide;
        }


        public void SendMessage(IWmsWorkContext unity)
        {
            // The message send is handed to TaskContextExtensions.RunAsync with a warehouse-aware
            // task context; its result is neither awaited nor stored, so this method returns
            // without waiting for it.
            TaskContextExtensions.RunAsync(new TaskContextWithWh(unity), unity => { SCM.WMS7.Service.MessageService.DisplayService<Model.Models.shipping_pick_detail>.SendDisplayMessageByTask(unity); });
        }
        /// <summary>
        /// Replaces the _reviewOptions field that the review steps read.
        /// </summary>
        public void SetReviewOptions(ReviewOptions reviewOptions)
        {
            _reviewOptions = reviewOptions;
        }
    }
}
