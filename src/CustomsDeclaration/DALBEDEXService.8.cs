/*
 * Receives one pallet (LPN) and returns the location where it should be put away. GetReceiptDetail
 * decides the path. When it finds a receipt line, a line in New status is received with
 * ReceivingProcessor and its putaway details are created, all inside one database transaction.
 * When it finds none, the unreceived LPN record is received in a batch through InboundInfoService.
 * Both paths then generate a putaway task, take the suggested location and record the column/layer
 * on the LPN. They then build a ReceiptDetailEditYN holding quantities, lot, pack data and a tip
 * about whether the pallet can fill the shipping order linked by R_UDF10.
 */
using System;
using System.Collections.Generic;
using System.Data;
using SCM.WMS7.DTO.Api.DALBEDEX;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.Contract.TMS7.Tools;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.WMS7.DTO.Other;
using System.Linq;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Enum;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : BaseService, IYLYNService, IAppService
    {



        /// <summary>
        /// 小车收货上架2.0
        /// </summary>
        /// <param name="lpnId"></param>
        /// <returns></returns>
        public ReceiptDetailEditYN CarReceivingByLpn(string lpnId)
        {
            LogEx.LogInfo(C.R("工单托盘开始收货"));
            // A null result sends control to the else branch, which receives the pallet from its
            // receipt_detail_lpn record instead.
            var receiptDetail = GetReceiptDetail(lpnId);
            //获取批次属性
            receipt_detail_lot receiveDetailLot = new receipt_detail_lot();
            receipt_detail_udf receiptDetailUdf = new receipt_detail_udf();

            if (receiptDetail != null)
            {
                // These checks run before anything is written, so a failing check leaves the data
                // untouched.
                CheckReceiptDetailExists(receiptDetail);
                //有上架建议，表示手持还没有点击收货按钮 补做
                LogEx.LogInfo(C.R("工单托盘开始查询收货明细"));
                // The history rows of this receipt line are read only to feed CheckReceiveLoc.
                var receiveDetail_history = _repo.Get<receipt_detail_history>(p => p.RECEIPT_ID == receiptDetail.RECEIPT_ID && p.RECEIPT_LINE_ID == receiptDetail.LINE_ID);
                CheckReceiveLoc(receiptDetail, receiveDetail_history);
                LogEx.LogInfo(C.R("工单托盘开始查询批次属性明细"));
                receiveDetailLot = _repo.Get<receipt_detail_lot>(n => n.RECEIPT_ID == receiptDetail.RECEIPT_ID && n.LINE_ID == receiptDetail.LINE_ID);
                receiptDetailUdf = _repo.Get<receipt_detail_udf>(n => n.RECEIPT_ID == receiptDetail.RECEIPT_ID && n.LINE_ID == receiptDetail.LINE_ID);
                LogEx.LogInfo(C.R("工单托盘开始检查订单状态"));
                // Only a line in New status is received here. Any other status skips straight to
                // putaway generation using the data already stored.
                if (receiptDetail.RECEIPT_STATUS_SC == ReceiptStatus.New)
                {
                    // The processor is set to use this wrapper without auto-commit, so its writes
                    // are saved only by itran.Commit after Exceute succeeds.
                    var itran = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                    var proccesor = _unity.Resolve<ReceivingProcessor>();
                    proccesor.Init(receiptDetail);
                    proccesor.EnableUnitOfWorkWrap();
                    proccesor.SetIsAutoCommit(false);
                    // With OnlyPartLot set, the processor gets a partial lot that carries only
                    // LOT_ATTR05 from the line's stored lot record.
                    proccesor.SetLotAttributeInfo(new LotAttributeInfo
                    {
                        OnlyPartLot = true,
                        Lot = new LotAttributeEditDTO
                        {
                            LOT_ATTR05 = receiveDetailLot.LOT_ATTR05
                        }
                    });
                    // 数据检查完成后，需要开启事务
                    var _tran = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                    // The steps run in this order: receive, commit the wrapper, build putaway
                    // details from proccesor.Data, commit the unit of work, then commit the
                    // ReadCommitted transaction opened just above. All five run inside that
                    // transaction.
                    try
                    {
                        LogEx.LogInfo(C.R("工单托盘开始收货"));
                        //收货
                        LogEx.LogInfo(C.R("工单托盘执行收货"));
                        proccesor.Exceute();
                        LogEx.LogInfo(C.R("工单托盘收货完成"));
                        itran.Commit();
                        //生成上架任务
                        LogEx.LogInfo(C.R("工单托盘创建上架明细"));
                        _inboundFunction.CreatePutawayDetail(proccesor.Data, _unity, _unitofWork);
                        _unitofWork.Commit(true);
                        //收货完成提交事务
                        _tran.Commit();
                        LogEx.LogInfo(C.R("工单托盘收货完成"));
                    }
                    catch (Exception ex)
                    {
                        //撤单 恢复库存
                        try
                        {
                            // Pending unit-of-work changes are discarded before the rollback. A
                            // failing rollback is only logged, so the receiving exception is still
                            // the one thrown.
                            _unitofWork.Reset();
                            _tran.Rollback();
                        }
                        catch (Exception e2)
                        {
                            LogEx.LogDebug(e2.Message);
                        }
                        throw ex;
                    }
                    finally
                    {
                        // This runs on success and on failure: the transaction is disposed and
                        // event-log sending is queued in both cases.
                        if (_tran != null)
                        {
                            _tran.Dispose();
                        }
                        ScopedTask.Run(o =>
                        {
                            // The MessageTool comes from the container handed to the callback, not
                            // from this service's _unity.
                            var _messageTool = o.Resolve<MessageTool>();
                            _messageTool.SendEventLog(o);
                        });
                    }
                }
            }
            else
            {
                // A missing record with IS_RECEIVED "N" means the pallet data was never captured,
                // so the request is refused.
                var receiptDetailLpn = _repo.Get<receipt_detail_lpn>(p => p.LPN_ID == lpnId && p.IS_RECEIVED == "N");
                if (receiptDetailLpn == null)
                {
                    throw new BusinessException(C.R("当前托盘信息自动采集失败，请联系人工进行采集"));
                }
                InboundInfoService _InboundInfoService = _unity.Resolve<InboundInfoService>();
                ReceiptDetailLpnEditDTO mode = new ReceiptDetailLpnEditDTO();
                // The DTO is built only to pass RECEIPT_ID and LINE_ID to the batch receiving
                // call.
                WmsAutoMapper.Mapper.Map(receiptDetailLpn, mode);
                _InboundInfoService.PalletizedBatchReceiving(mode.RECEIPT_ID, mode.LINE_ID, _whModel);

                // The receipt line is read again after batch receiving, found through the LPN
                // record's RECEIPT_LINE_ID. The lot and UDF rows are then read for that line.
                receiptDetail = _repo.Get<receipt_detail>(p => p.RECEIPT_ID == receiptDetailLpn.RECEIPT_ID && p.LINE_ID == receiptDetailLpn.RECEIPT_LINE_ID);
                //获取批次属性
                receiveDetailLot = _repo.Get<receipt_detail_lot>(n => n.RECEIPT_ID == receiptDetail.RECEIPT_ID && n.LINE_ID == receiptDetail.LINE_ID);
                receiptDetailUdf = _repo.Get<receipt_detail_udf>(n => n.RECEIPT_ID == receiptDetail.RECEIPT_ID && n.LINE_ID == receiptDetail.LINE_ID);
            }

            LogEx.LogInfo(C.R("工单托盘查询上架明细"));
            var putawayDetailList = _repo.GetByQuery<putaway_detail>(p => p.RECEIPT_ID == receiptDetail.RECEIPT_ID && p.RECEIPT_LINE_ID == receiptDetail.LINE_ID, true);
            CheckPutawayDetailExist(putawayDetailList);
            LogEx.LogInfo(C.R("工单托盘获取建议货位"));
            // Each entry returned reports IS_OK. On success, its OTHER_INFO is taken as the
            // suggested location.
            var result = _inboundFunction.GeneratePutawayTask(new PutawayTaskInfo
            {
                UnityContainer = _unity,
                WH = _whModel,
                PutawayDetailList = putawayDetailList,
                Receipt_Id = receiptDetail.RECEIPT_ID
            }, false);

            string loc = string.Empty;
            // Every entry must be "Y", and the location comes from the first one. With an empty
            // result, All is true and FirstOrDefault gives null, so loc is null and the check
            // below rejects it.
            if (result.All(r => r.IS_OK == "Y"))
            {
                loc = result.FirstOrDefault()?.OTHER_INFO;
            }
            else
            {
                // The message comes from the first failing entry. A null ERROR_MSG becomes an
                // empty string.
                throw new BusinessException(C.R(result.FirstOrDefault(r => r.IS_OK == "N").ERROR_MSG ?? ""));
            }

            if (string.IsNullOrWhiteSpace(loc))
            {
                throw new BusinessException(C.R($"托盘{lpnId},订单{receiptDetail.RECEIPT_ID}已上架完成或未获取到上架建议货位，请检查!"));
            }
            LogEx.LogInfo(C.R("工单托盘查询货位"));
            var locModel = _cacheLocInfo.GetLoc(loc);
            //货位层列校验
            CheckLocColumnLayer(locModel);
            string locColumnLayer = "";
            string tips = "";
            // A CalcColumnLayer failure does not stop receiving. Its message is kept in tips and
            // prefixed to FILL_ORDER_TIPS further down, and UpdateLpn gets an empty column/layer.
            try
            {
                locColumnLayer = CalcColumnLayer(locModel);
            }
            catch (Exception ex)
            {
                tips = ex.Message;
            }
            //更新托盘对应的层列信息（只有拣货需要使用，层列是为了指示先拣高层，高层有空余时，先放高层，把低层空出来，以便用于拣货）
            UpdateLpn(lpnId, locColumnLayer);
            LogEx.LogInfo(C.R("工单托盘组织返回数据"));
            ReceiptDetailEditYN result_ = new ReceiptDetailEditYN();
            // The three sources are mapped onto the one result in this order: receipt line, lot,
            // UDF.
            WmsAutoMapper.Mapper.Map(receiptDetail, result_);
            WmsAutoMapper.Mapper.Map(receiveDetailLot, result_);
            WmsAutoMapper.Mapper.Map(receiptDetailUdf, result_);
            var receiptOrder = _repo.Get<v_receipt_list>(p => p.RECEIPT_ID == receiptDetail.RECEIPT_ID);

            // This is the order-level received total. It stays null when the receipt view row is
            // missing.
            result_.RECEIVEING_ORDER_QTY = receiptOrder?.TOTAL_RECEIVED_QTY;
            LogEx.LogInfo(C.R("工单托盘获取该订单的所有的本人收获量"));
            // The result sums RECEIVED_QTY over the current user's history rows for the whole
            // receipt, not just this line. For example, rows of 10 and 15 give 25.
            var receiveDetail_history_list = _repo.GetByQuery<receipt_detail_history>(p => p.RECEIPT_ID == receiptDetail.RECEIPT_ID && p.CREATED_BY == LoginUser.UserID);

            result_.RECEIVEING_SELF_QTY = receiveDetail_history_list.Sum(p => p.RECEIVED_QTY);
            result_.LOC_COLUMN_LAYER = locColumnLayer;
            // This default, not filling an order and carrying a generic tip, holds unless the
            // checks below replace it.
            result_.IS_FILL_ORDER = false;
            result_.FILL_ORDER_TIPS = C.R($"该托盘[{result_.LPN_ID}]单号[{result_.RECEIPT_ID}]货品[{result_.SKU_ID}]不满足订单的实际需求,请按照系统给出的上架货位进行上架操作");
            LogEx.LogInfo(C.R("工单托盘获取该订单行明细信息"));
            var vReceiptDetailModel = _repo.Get<v_receipt_detail_list>(p => p.RECEIPT_ID == receiptDetail.RECEIPT_ID && p.LINE_ID == receiptDetail.LINE_ID);
            // R_UDF10 is matched against SHIPPING_ORDER_ID, so it links the receipt to a shipping
            // order. When it is empty, the tip is cleared.
            if (!string.IsNullOrEmpty(receiptOrder.R_UDF10))
            {
                LogEx.LogInfo(C.R("工单托盘判断满足订单则分配给订单"));
                var shippingOrder = _repo.Get<v_shipping_list>(p => p.SHIPPING_ORDER_ID == receiptOrder.R_UDF10);
                // The shipping detail is looked up only when the order exists, restricted to the
                // same owner and SKU as this receipt line.
                var shippingDetail = shippingOrder == null ? null : _repo.Get<v_shipping_detail_list>(p => p.SHIPPING_ORDER_ID == shippingOrder.SHIPPING_ORDER_ID
                && p.OWNER_ID == vReceiptDetailModel.OWNER_ID && p.SKU_ID == vReceiptDetailModel.SKU_ID);
                LogEx.LogInfo(C.R("工单托盘收货查询查询满足分配的发货单"));
                if (IsFillOrder(receiptOrder, vReceiptDetailModel, shippingOrder, shippingDetail))
                {
                    result_.IS_FILL_ORDER = true;
                    result_.FILL_ORDER_TIPS = C.R($"该托盘[{result_.LPN_ID}]已用于客户[{shippingOrder.CUSTOMER_NAME}]车号[{shippingOrder.TRAILER_NUMBER}]的发货，请按照实际情况进行托盘收货上架!");
                }
                else if (shippingOrder != null)
                {
                    // The open quantity is ordered minus allocated, picked and shipped. For
                    // example, 100 − 30 − 20 − 10 = 40, so a received 50 gets the detailed tip. A
                    // received 40 or less keeps the generic tip.
                    var qty = shippingOrder.TOTAL_ORDER_QTY - shippingOrder.TOTAL_ALLOCATED_QTY - shippingOrder.TOTAL_PICKED_QTY - shippingOrder.TOTAL_SHIPPED_QTY;
                    if (qty < vReceiptDetailModel.RECEIVED_QTY)
                    {
                        result_.FILL_ORDER_TIPS = C.R($"该托盘[{result_.LPN_ID}]单号[{result_.RECEIPT_ID}]货品[{result_.SKU_ID}]不满足订单的实际需求,收货量[{vReceiptDetailModel.RECEIVED_QTY}]大于订单[{shippingOrder.SHIPPING_ORDER_ID}]待分配量[{shippingOrder.TOTAL_ORDER_QTY - shippingOrder.TOTAL_ALLOCATED_QTY - shippingOrder.TOTAL_PICKED_QTY - shippingOrder.TOTAL_SHIPPED_QTY}],请按照系统给出的上架货位进行上架操作");
                    }
                }
            }
            else
            {
                result_.FILL_ORDER_TIPS = string.Empty;
            }
            if (!string.IsNullOrEmpty(tips))
            {
                // The column/layer error goes first, on its own line, above the order tip.
                result_.FILL_ORDER_TIPS = $"{tips}{Environment.NewLine}{result_.FILL_ORDER_TIPS}";
            }
            result_.EXTERNAL_RECEIPT_ID2 = receiptOrder.EXTERNAL_RECEIPT_ID2;
            result_.LOC = loc;
            result_.R_UDF10 = receiptOrder.R_UDF10;
            LogEx.LogInfo(C.R("工单托盘收货转换包装"));
            var _baseInfo = _unity.Resolve<BaseInfoService>();
            // The list wraps result_ itself, so the pack details for its owner and SKU are applied
            // directly to the returned object.
            _baseInfo.SetPackInfo(new List<ReceiptDetailEditYN>() { result_ },
                _baseInfo.GetPackDetail(result_.OWNER_ID, result_.SKU_ID, "4", _unity), null, _unity);


            LogEx.LogInfo(C.R("工单托盘收货转换批次属性"));
            // Lot options are converted on result_ after all other fields are set, just before it
            // is returned.
            CommonMethod.ConvertDtoLotOptions(result_.OWNER_ID, result_.SKU_ID, result_, _unity, true);

            return result_;
        }


    }
}
