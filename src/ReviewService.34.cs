/*
 * Runs an RF shipping review for one order and SKU while holding a lock, in two phases. First it
 * loads and checks the order, its details and the eligible pick lines, returning an "N" result on
 * the first failure. Then, inside one database transaction, it handles serial numbers for
 * serial-tracked items and updates the shipping process, the review flow and the review log. The
 * helpers share instance fields such as _shippingOrder, _serialNos and _invSerials, so they must
 * run in the order shown. When the order reaches Reviewed, it posts a completion message
 * afterwards.
 */
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework.CoreLib;
using Quantum.Applications;
using Quantum.LanguageResource;
using Quantum.LanguageResource.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using FluentFTP;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using System.Linq;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Applications;
using SCM.WMS7.DTO;
using System.Collections.Generic;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models.Enum;
using SCM.WMS7.DTO.Insert;
using Quantum.FrameWorkCore.ExpressionFilter;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Statistics;
using Quantum.FrameWorkCore.Log;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 复核服务
    /// </summary>
    public partial class ReviewService : BaseService, IReviewService
    {
        /// <summary>
        /// RF复核
        /// </summary>
        /// <param name="pickDto"></param>
        /// <param name="group"></param>
        /// <returns></returns>
        public WebApiResult RFShippingReview(ShippingReviewApiEditDTO pickDto, string group)
        {
            // The order header must be partly picked, picked or partly reviewed. Pick lines may
            // also still be New.
            var orderStatusList = new List<int>() { OrderStatus.PartPicked, OrderStatus.Picked, OrderStatus.PartReviewed };
            var pickStatusList = new List<int>() { OrderStatus.New, OrderStatus.PartPicked, OrderStatus.Picked, OrderStatus.PartReviewed };
            // The lock is keyed by the "shippingRFQrReview" function, the order id and the SKU, so
            // concurrent reviews of the same order and SKU are serialized.
            var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("shippingRFQrReview", pickDto.SHIPPING_ORDER_ID, null,
                FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes, pickDto.SKU_ID) ;
            // The using block releases the lock on every exit path, including the early error
            // returns.
            using (lockManager)
            {
                // The warehouse id is assigned before Lock() is called, so the lock is scoped to
                // the current warehouse.
                lockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                lockManager.Lock();
                try
                {

                    Init(pickDto, group);
                    CheckReviewedQty();// 检查复核数量
                    // 没有订单明细提示错误
                    CheckOrderEmpty();
                    CheckOrderStatus(orderStatusList);
                    SetOrderDetail();
                    // A pick line is eligible only while it has unreviewed quantity. For example,
                    // shipped 0, picked 5 and reviewed 3 gives 2 and the line is kept, but
                    // reviewed 5 gives 0 and the line is dropped.
                    SetPickDetails(d => pickStatusList.Contains(d.ORDER_STATUS_SC) && (d.SHIPPED_QTY + d.PICKED_QTY - d.REVIEWED_QTY) > 0);// 复核那边不需要不可复核 的判断
                    SetPickToLpnId();// 设置pickDetail对应的提货单箱号。
                    FilterPickDetails(false); // pickDto过滤出符合条件的pickDetail，复核是摆完就可以复核，不要库存锁定
                    CheckPickDetailEmpty(); // 如果没有提货明细，提示错误给客户端
                    CheckPickQtyValidity(); // 如果扫描数量 大于订单明细 提示错误
                    CheckOrderDetailStatusValidity(); // 如果存在上架/拣货 未完成 或者有移动中的库存 则抛出异常
                }
                catch (Exception e)
                {
                   // Validation errors are returned before any transaction opens, so nothing has
                   // been written yet.
                   return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = e.Message, DATA = null };
                }
                // Every write below commits or rolls back as one unit.
                var dbTransaction = (_unitOfWork.DataContext).Database.BeginTransaction();
                try
                {
                    if (_isSerial)
                    {
                        /*
                         * 取序列号包含2种途径
                         * 1 使用pickdto传入的序列号集合 
                         * 2 通过lpn_no获取拣货时扫描的序列号
                         *
                         * 第1步 获取序列号
                            第2步 检测序列号重复值 比较长度一致
                            第3步 设置订单对应的uui
                         */
                        SetSerialNo();
                        // Per the block comment above, this compares the scanned serials with
                        // stock serials for duplicates and matching count, and fills _invSerials
                        // for ScanSerialNos.
                        CheckSerialAndSet();
                        ScanSerialNos();
                    }
                    UpdateShippingProcess();
                    UpdateReviewFlow();
                    CreateReviewLoadingLog();
                    dbTransaction.Commit();
                }
                catch (Exception e)
                {
                    // A failure in any step undoes all the earlier updates in this transaction.
                    dbTransaction.Rollback();
                    return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = e.Message, DATA = null };
                }
                finally
                {
                    dbTransaction.Dispose();
                }
                // The status is checked after the commit, so a partial review completes without
                // sending a message.
                if (_shippingOrder.ORDER_STATUS_SC == OrderStatus.Reviewed)
                {
					// This runs outside the transaction, so a messaging failure cannot undo a
					// committed review.
					SendReviewMessage();
                }
                return new WebApiResult() {
                    EXEC_RESULT = "Y",
                    ERROR_MSG = C.R("ReviewService_000081"),//复核成功
                    DATA = null
                };            
            }
        }

        /// <summary>
        /// 复核完成
        /// </summary>
        private void SendReviewMessage()
        {
            // Exceptions are only logged, so the caller still receives the success result.
            try
            {
                var messageTool = _unity.Resolve<MessageTool>();
                messageTool.RegisterStandardPostEventCode(StandardPostEventCode.ORDER_OVER_REVIEWED);
                // The message is built and saved only when the event code has been registered for
                // posting.
                if (messageTool.IsRegisterPostStandardEventLog)
                {
                    var message = Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(new Message.DTO.WMSDTO.OutReviewOrderMessageDTO()
                    {
                        ShippingPackingId = string.Empty,
                        CartonNo = string.Empty,
                        ShippingOrderId = _shippingOrder.SHIPPING_ORDER_ID,
                        OrderId = _shippingOrder.SHIPPING_ORDER_ID,
                        Type = OutReviewOrderIdType.出库单.OrdinalCode(),
                        WH_ID = CommonMethod.GetWhGid(_unity),
                        OWNER_ID = _shippingOrder.OWNER_ID
                    });
                    messageTool.SavePostEventLog(message, _shippingOrder.SHIPPING_ORDER_ID);
                    // Commits the saved event log before SendMessage runs, so the sender can read
                    // it.
                    _unitOfWork.Commit(true);
                    SendMessage(_unity);
                }
            }
            catch (Exception e)
            {
                LogEx.LogError(e.Message);
            }
        }

        /// <summary>
        /// 第1步 获取序列号: the serial numbers the request passes (SERIAL_NO, comma-separated for several).
        /// </summary>
        private void SetSerialNo()
        {
            // A null value yields an empty list. For example, " A1 ,,B2" becomes ["A1", "B2"]
            // because empty entries are removed and each part is trimmed.
            _serialNos = (_requestDto.SERIAL_NO ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();
        }

        /// <summary>
        /// 第3步: records the matched stock serials as reviewed on the order (SerialService.ScanSerialNos).
        /// </summary>
        private void ScanSerialNos()
        {
            var serialService = _unity.Resolve<SCM.WMS7.Service.Common.Processor.Serial.SerialService>();
            serialService.SetProcessData(_requestDto.SHIPPING_ORDER_ID, null, _requestDto.OWNER_ID, _requestDto.SKU_ID);
            // Passes both the stock serials matched earlier and the raw comma-separated request
            // string.
            serialService.ScanSerialNos(_invSerials, false, _requestDto.SERIAL_NO);
        }
    }
}
