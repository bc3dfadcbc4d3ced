/*
 * Records a review scan against a shipping order, in two private steps of the partial
 * ReviewService that share its instance fields: the request, the loaded pick lines, order lines
 * and shipping order, the serial-number map and the current user. UpdateShippingProcess spreads
 * the scanned quantity over the pick lines and updates reviewed quantities and statuses in memory
 * on the pick line, its order line and the order header. CreateReviewLoadingLog then inserts one
 * log row for the scan and commits the unit of work.
 */
using AutoMapper;
using MySqlConnector;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using Newtonsoft.Json;
using System.Linq;
using System.Transactions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Infrastructure.ObjectExt;

namespace SCM.WMS7.Service
{
    public partial class ReviewService : BaseService, IReviewService
    {
        private void UpdateShippingProcess()
        {
            // Quantity still to hand out. Pick lines take it in list order until it runs out.
            decimal num = _requestDto.REVIEWED_QTY;
            foreach (var pickDetail in _pickDetails)
            {
                var orderDetail = _orderDetails.FirstOrDefault(f => f.LINE_ID == pickDetail.ORDER_LINE_ID);
                // Open quantity on this pick line. Lines with nothing open are skipped entirely.
                decimal? num1 = pickDetail.PICKED_QTY - pickDetail.REVIEWED_QTY;
                if (num1 != 0)
                {
                    if (dicInvSerialList != null && dicInvSerialList.Any())
                    {
                        // Keys hold comma-separated pick IDs. When a serial map is present, every
                        // pick line with open quantity must appear in some key, or the whole
                        // review fails.
                        if (dicInvSerialList.Any(x => x.Key.Split(',').Contains(pickDetail.PICK_ID)))
                        {
                            var invSerialAll = dicInvSerialList.Where(x => x.Key.Split(',').Contains(pickDetail.PICK_ID)).SelectMany(s => s.Value).ToList();
                            // The open quantity is capped at the number of serials scanned for
                            // this pick. For example, 3 open with 2 serials gives 2.
                            if (num1 > invSerialAll.Count)
                            {
                                num1 = invSerialAll.Count;
                            }
                        }
                        else
                        {
                            throw new BusinessException("序列号拣货信息匹配异常");
                        }
                    }
                    // Take the smaller of the remaining and the open quantity. For example, with a
                    // request of 5, a line with picked 3 and reviewed 1 takes 2, leaving 3. The
                    // next line, with picked 4 and reviewed 0, takes 3, leaving 0.
                    decimal? num2 = num > num1 ? num1 : num;
                    pickDetail.REVIEWED_QTY = CommonMethod.GetDecPlus(pickDetail.REVIEWED_QTY, num2);
                    orderDetail.REVIEWED_QTY = CommonMethod.GetDecPlus(orderDetail.REVIEWED_QTY, num2);
                    _shippingOrder.TOTAL_REVIEWED_QTY = CommonMethod.GetDecPlus(_shippingOrder.TOTAL_REVIEWED_QTY, num2);
                    // Several pick lines can share one order line, so the sum on the order line is
                    // checked against its picked quantity.
                    if (orderDetail.REVIEWED_QTY > orderDetail.PICKED_QTY)
                    {
                        throw new BusinessException("复核数量大于可复核数量");
                    }

                    num = num > num1 ? CommonMethod.GetDecReduce(num, num1) : 0;
                    if (pickDetail.REVIEWED_QTY < 0) pickDetail.REVIEWED_QTY = 0;
                    if (orderDetail.REVIEWED_QTY < 0) orderDetail.REVIEWED_QTY = 0;
                    if (_shippingOrder.TOTAL_REVIEWED_QTY < 0) _shippingOrder.TOTAL_REVIEWED_QTY = 0;
                    // Status follows the reviewed quantity: full becomes Reviewed, partial becomes
                    // PartReviewed, and zero reverts to Picked.
                    if (pickDetail.REVIEWED_QTY > 0 && pickDetail.REVIEWED_QTY >= pickDetail.PICKED_QTY)
                    {
                        pickDetail.ORDER_STATUS_SC = OrderStatus.Reviewed;
                    }
                    else if (pickDetail.REVIEWED_QTY > 0 && pickDetail.REVIEWED_QTY < pickDetail.PICKED_QTY)
                    {
                        pickDetail.ORDER_STATUS_SC = OrderStatus.PartReviewed;
                    }
                    else
                    {
                        pickDetail.ORDER_STATUS_SC = OrderStatus.Picked;
                    }

                    if (orderDetail.REVIEWED_QTY > 0 && orderDetail.REVIEWED_QTY >= orderDetail.PICKED_QTY)
                    {
                        orderDetail.ORDER_STATUS_SC = OrderStatus.Reviewed;
                    }
                    else if (orderDetail.REVIEWED_QTY > 0 && orderDetail.REVIEWED_QTY < orderDetail.PICKED_QTY)
                    {
                        orderDetail.ORDER_STATUS_SC = OrderStatus.PartReviewed;
                    }
                    else
                    {
                        orderDetail.ORDER_STATUS_SC = OrderStatus.Picked;
                    }

                    // Order lines whose status is in noProcessStatus are ignored. If the rest
                    // share one status, the header takes it. If any of them is reviewed or
                    // part-reviewed, the header becomes PartReviewed. Otherwise the header status
                    // is left unchanged.
                    var list = _orderDetails.Where(n => !noProcessStatus.Contains(n.ORDER_STATUS_SC)).Select(s => s.ORDER_STATUS_SC).Distinct().ToList();
                    if (list.Count == 1)
                    {
                        _shippingOrder.ORDER_STATUS_SC = list.FirstOrDefault();
                    }
                    else if (list.FirstOrDefault(f => f == OrderStatus.Reviewed || f == OrderStatus.PartReviewed) > 0)
                    {
                        _shippingOrder.ORDER_STATUS_SC = OrderStatus.PartReviewed;
                    }
                }
            }
        }

        private void CreateReviewLoadingLog()
        {
            // Logs one row per scan with the requested quantity, not the amounts applied to each
            // line. Plate and carrier are left blank for review entries.
            _repo.Insert(new qr_review_loading_log()
            {
                GUID = Guid.NewGuid().ToString("N"),

                WH_ID = _shippingOrder.WH_ID,
                SHIPPING_ORDER_ID = _requestDto.SHIPPING_ORDER_ID,
                OPERATOR_USER = _user.TTID,
                OPERATOR_DATE = DateTime.Now,
                OPERATOR_TYPE = "QR_Reviewed",
                SKU_ID = _requestDto.SKU_ID,
                SCAN_ORDER_NUMBER = _requestDto.SERIAL_NO,
                SCAN_QTY = _requestDto.REVIEWED_QTY,
                NUMBER_PLATE = "",
                CARRIER = "",
                CREATE_BY = _user.TTID,
                CREATE_DATE = DateTime.Now,
                UPDATE_BY = _user.TTID,
                UPDATE_DATE = DateTime.Now,
            });
            // Commits the inserted log together with the tracked changes to the order and pick
            // lines.
            _unitOfWork.Commit(true);
        }
    }
}
