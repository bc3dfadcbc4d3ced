/*
 * Handles warehouse review of outbound orders. It sows scanned packs onto pick lines, clears
 * sowing for a set of orders, tests whether all of a carton's orders are closed, and runs a chain
 * of private steps for an API review request. Those steps share state through the private
 * properties. Init stores the request and resets the serial lists. CheckOrderEmpty loads the order
 * that CheckOrderStatus and UpdateReviewFlow read. SetOrderDetail must run before
 * CheckOrderDetailStatusValidity, and SetPickDetails must run before the steps that narrow or read
 * _pickDetails. The private steps fail by throwing, while the public sowing methods return a
 * message string that is empty on success.
 */
using Quantum.Framework;

namespace SCM.WMS7.Service
{
    using SCM.WMS7.DTO.Edit;
    using Quantum.FrameWorkCore.CommonModels;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.UserSession;
    using Quantum.FrameWorkCore.WebUI;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.Model.Models;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using SCM.WMS7.Service.Common;
    using System;
    using System.Collections.Generic;
    using SCM.WMS7.DTO.Other;
    using System.Linq;
    using Quantum.FrameWorkCore.Log;
    using System.Linq.Expressions;
    using SCM.WMS7.Service.Tools;

    public partial class ReviewService : BaseService, SCM.WMS7.Service.IService.IReviewService
    {
        /// <summary>
        /// Returns an empty string on success, or a localized message when no pick lines match, the
        /// pack exceeds the picked quantity, or no case marking is given. reviewQty is a ref value:
        /// each amount sown is added to it as a double, so it accumulates across calls.
        /// packingStatus is not touched. Each updated line is committed on its own, so lines sown
        /// before a later failure stay saved.
        /// </summary>
        public string ScanSowingBarCode(String id, List<string> orderIds, string ownerid, string CaseMar, string skuBarCode, string extLot, ref string packingStatus, ref double reviewQty
              , decimal _packqty = 1, ReviewSkuEntity skuEntity = null)
        {
            string cError = string.Empty;
            var unity = UnityTool.GetUnityContainer();
            DTO_LOGIN_USER_INFO userInfo = UserContext.GetLoginUser();
            List<shipping_pick_detail> pickDetailQuery = GetPickDetailByBarCode(unity, id, orderIds, ownerid, skuBarCode);

            if (StringHelper.IsEmpty(pickDetailQuery))
            {

                return C.R("ReviewService_000001");
            }

            var oldSowingQty = pickDetailQuery.Sum(s => s.SOWING_QTY);
            var oldPickedQty = pickDetailQuery.Sum(s => s.PICKED_QTY);
            // The check runs first on the sum over all lines for the barcode and is repeated
            // below on the lines left after the lot and case filters. For example, picked 10 and
            // sown 8 gives a pack of 2 room for 2, a pack of 3 is refused.
            if ((oldSowingQty + _packqty) > oldPickedQty)
            {
                return C.R("ReviewService_000053");
            }
            // The case marking is tested only after the overall quantity test, so an over-quantity
            // scan reports that message even when the case marking is empty.
            if (string.IsNullOrEmpty(CaseMar))
            {
                return C.R("ReviewService_000054");
            }
            var now = DateTime.Now;
            //批次属性维度过滤
            var lotids = pickDetailQuery.Select(s => s.LOT).Distinct().ToList();
            // Loads lot attributes for every lot on the matched lines. With no external lot given,
            // all of them are kept. A line whose lot has no attribute row is dropped by the next
            // filter either way.
            var lotattrs = unity.CR(_lotattributeCrud).GetByQuery(s => lotids.Contains(s.LOT), true);
            if (!string.IsNullOrEmpty(extLot))
            {
                lotattrs = lotattrs.Where(s => s.EXTERNAL_LOT == extLot).ToList();
            }
            var extlotLotId = lotattrs.Select(s => s.LOT).ToList();
            // Keeps only lines in the kept lots with exactly this case marking. If none remain,
            // both sums below are zero and any positive pack is refused.
            pickDetailQuery = pickDetailQuery.Where(s => extlotLotId.Contains(s.LOT) && s.CASE_MARKING == CaseMar).ToList();
            if ((pickDetailQuery.Sum(s => s.SOWING_QTY) + _packqty) > pickDetailQuery.Sum(s => s.PICKED_QTY))
            {
                return C.R("ReviewService_000053");
            }

            // The pack quantity is spread over the lines in order, each taking at most its own
            // picked minus sown. For example, a pack of 5 over lines with room 3 and 4 sows 3 then
            // 2.
            foreach (var pickdetail in pickDetailQuery)
            {
                // Stops once the whole pack has been placed. Lines that are already full are
                // skipped by the test on diff.
                if (_packqty <= 0)
                {
                    break;
                }
                var diff = pickdetail.PICKED_QTY - pickdetail.SOWING_QTY;



                if (!(diff <= 0))
                {
                    // The line's room comes from GetDecReduce of picked and sown, then is capped
                    // at what is left of the pack.
                    decimal curQty = CommonMethod.GetDecReduce(pickdetail.PICKED_QTY, pickdetail.SOWING_QTY);
                    if (curQty > _packqty)
                    {
                        curQty = _packqty;
                    }

                    // The line is fetched again by its id and updated through the CRUD object,
                    // rather than through the list entry, before the sown quantity, user and time
                    // are written.
                    shipping_pick_detail SPD = unity.CR(_shippingPickDetailCrud).GetByID(pickdetail.PICK_ID);

                    SPD.SOWING_QTY += curQty;
                    SPD.SOWING_BY = userInfo.UserID;
                    SPD.SOWING_DATE = now;

                    unity.CR(_shippingPickDetailCrud).Update(SPD);

                    _packqty -= curQty;
                    unity.CR(_unitOfWork).Commit(true);
                    reviewQty = reviewQty + Convert.ToDouble(curQty);
                }
            }

            return cError;
        }

        /// <summary>
        /// Resets sowing on every pick line of the given orders: case marking and user are cleared,
        /// sown quantity becomes zero and the date becomes DateTime.MinValue. There is one commit
        /// at the end. A null or empty order list changes nothing and still returns an empty
        /// string.
        /// </summary>
        public string WaveCancelSowing(String id, List<string> orderIds)
        {
            string cError = string.Empty;

            if (orderIds != null && orderIds.Count > 0)
            {
                var pickDetailQuery = _unity.CR(_shippingPickDetailCrud).GetByQuery(q => orderIds.Contains(q.SHIPPING_ORDER_ID), true).ToList();
                foreach (var spd in pickDetailQuery)
                {
                    spd.CASE_MARKING = "";
                    spd.SOWING_QTY = 0;
                    spd.SOWING_BY = "";
                    spd.SOWING_DATE = DateTime.MinValue;

                    _unity.CR(_shippingPickDetailCrud).Update(spd);
                }
                _unity.CR(_unitOfWork).Commit(true);
            }

            return cError;
        }


        /// <summary>
        ///验证该箱是否不可用：箱码所属的出库单全部已关闭时返回true
        /// </summary>
        /// <param name="cartonno">箱码</param>
        /// <returns></returns>
        public bool CheckCartonNotAvailable(string cartonno)
        {
            // Collects the distinct orders packed into the carton. A carton with no packing rows
            // counts as available and returns false.
            var shippingOrderIds = _unity.CR(_shippingPackingDetailCrud).GetByQuery(p => p.CARTON_NO == cartonno, true).Select(p => p.SHIPPING_ORDER_ID).Distinct().ToArray();
            if (shippingOrderIds.Length > 0)
            {
                // All is true only when every queried order is Closed. For example, order A closed
                // and order B open gives false.
                return _unity.CR(_shippingOrderCrud).GetQueryableByQuery(o => shippingOrderIds.Contains(o.SHIPPING_ORDER_ID), false).All(o => o.ORDER_STATUS_SC == CommonStatus.Closed);
            }
            return false;
        }





        /// <summary>
        /// These properties hold the state of one review request. They are instance members, so a
        /// service instance carries the state of the review it last set up through Init.
        /// </summary>
        private ShippingReviewApiEditDTO _requestDto { get; set; }
        private bool _isSerial { get; set; }
        private List<string> _serialNos { get; set; }

        private List<inv_serial> _invSerials { get; set; }
        private string _group { get; set; }
        private shipping_order _shippingOrder { get; set; }
        private List<shipping_order_detail> _orderDetails { get; set; }
        private List<shipping_pick_detail> _allPickDetails { get; set; }
        private List<shipping_pick_detail> _pickDetails { get; set; }
        private List<v_shipping_pick_list> _nowVPickDetails { get; set; }
        /// <summary>
        /// Must run first. It stores the request, sets the order line statuses that
        /// CheckOrderDetailStatusValidity treats as blocking (Closed and Cancelled), and empties
        /// both serial lists. Serial handling is on only when IS_SERIAL is exactly "Y".
        /// </summary>
        private void Init(ShippingReviewApiEditDTO dto, string group = null)
        {
            _requestDto = dto;
            noProcessStatus = new List<int> { CommonStatus.Closed, CommonStatus.Cancelled };
            _group = group;
            _serialNos = new List<string>();
            _invSerials = new List<inv_serial>();
            _isSerial = !string.IsNullOrEmpty(_requestDto.IS_SERIAL) && _requestDto.IS_SERIAL == "Y";
        }
        //复核数量不能少于等于0
        private void CheckReviewedQty()
        {
            if (_requestDto.REVIEWED_QTY <= 0)
            {
                throw new BusinessException(C.R("ReviewService_000073"));
            }
        }
        //验证出库单号是否为空， 出库单是否存在
        private void CheckOrderEmpty()
        {
            if (string.IsNullOrEmpty(_requestDto.SHIPPING_ORDER_ID))
            {
                throw new BusinessException(C.R("ReviewService_000072"));
            }
            // The loaded order stays in _shippingOrder for CheckOrderStatus and UpdateReviewFlow.
            _shippingOrder = _repo.Get<shipping_order>(q => q.SHIPPING_ORDER_ID == _requestDto.SHIPPING_ORDER_ID);
            if (_shippingOrder == null)
            {
                throw new BusinessException(C.R("VAS_000007"));
            }
        }
        // 验证订单状态
        private void CheckOrderStatus(List<int> statusList)
        {
            if (_shippingOrder.ORDER_STATUS_SC.Equals(CommonStatus.Cancelled) || _shippingOrder.ORDER_STATUS_SC.Equals(AssemblyOrderStatus.Closed))
            {
                throw new BusinessException($"{_shippingOrder.SHIPPING_ORDER_ID},{C.R("ReviewService_000070")}");
            }

            // For a status outside the allowed list, the message names each allowed status through
            // the shipping order status code table instead of showing its number.
            if (!statusList.Contains(_shippingOrder.ORDER_STATUS_SC))
            {
                SysCodeSetting sys = new SysCodeSetting(SysCodeSetting.SHIPPING_ORDER_STATUS);
                throw new BusinessException(string.Format(C.R("ReviewService_000071"), string.Join(",", statusList.Select(n => sys.GetDetailName(n.ToString())))));
            }
        }
        //查询拣货明细
        private void SetPickDetails(Expression<Func<shipping_pick_detail, bool>> filter)
        {
            // _allPickDetails keeps every pick line of the order. _pickDetails is the subset that
            // matches filter, and later steps narrow it further.
            _allPickDetails = _repo.GetByQuery<shipping_pick_detail>(x => x.SHIPPING_ORDER_ID == _requestDto.SHIPPING_ORDER_ID);
            _pickDetails = _allPickDetails.AsQueryable().Where(filter).ToList();
        }

        //获取可以复核的拣货明细
        private void FilterPickDetails(bool isLoad = false)
        {
            SearchParameters searchParameters = new SearchParameters();
            // Builds a dynamic where clause from the request DTO's values against the pick line
            // columns, then applies it in memory to _pickDetails.
            CommonMethod.GetSqlWhereByModel<ShippingReviewApiEditDTO, shipping_pick_detail>(searchParameters, _requestDto, "");
            _pickDetails = _pickDetails.AsQueryable().Where(searchParameters.QueryModel).ToList();
            //序列号复核
            if (!string.IsNullOrEmpty(_requestDto.IS_SERIAL) && _requestDto.IS_SERIAL != "N" && !string.IsNullOrEmpty(_requestDto?.SERIAL_NO))
            {
                if (isLoad)
                {
                    return;
                }
                var pickIds = _pickDetails.Select(s => s.PICK_ID).ToList();
                LogEx.LogInfo("查询拣货明细开始时间"+DateTime.Now.ToString());
                // .Result blocks until the async query completes.
                _nowVPickDetails = _repo.GetByQueryAsync<v_shipping_pick_list>(s => pickIds.Contains(s.PICK_ID)).Result;
                LogEx.LogInfo("查询拣货明细结束时间" + DateTime.Now.ToString() + " 查询数量: "+ _nowVPickDetails.Count().ToString());
                // When no pick ids remain, this throws a plain Exception, not a BusinessException.
                if (pickIds.Count() == 0) {
                    throw new Exception("未匹配到可复核明细!");
                }
                
            }
        }
        /// <summary>
        /// For non-serial requests, a value scanned into SERIAL_NO is taken as the target LPN and
        /// copied to TO_LPN_ID.
        /// </summary>
        private void SetPickToLpnId()
        {
            if (string.IsNullOrEmpty(_requestDto.IS_SERIAL) || _requestDto.IS_SERIAL == "N")
            {
                if (!string.IsNullOrEmpty(_requestDto.SERIAL_NO))
                {
                    _requestDto.TO_LPN_ID = _requestDto.SERIAL_NO;
                }
            }
        }
        //验证解析的拣货明细是否为空
        private void CheckPickDetailEmpty()
        {
            if (StringHelper.IsEmpty(_pickDetails))
            {
                throw new BusinessException(C.R("ReviewService_000074"));
            }
        }
        //判断解析出来的拣货明细是否有权复核
        private void CheckPickQtyValidity()
        {
            decimal reviewedQty = _requestDto.REVIEWED_QTY;
            // The reviewable quantity is picked minus already reviewed, summed over the lines. For
            // example, lines at 10/4 and 5/5 leave 6, so a request of 7 is refused.
            var waitPickQty = _pickDetails.Sum(s => s.PICKED_QTY - s.REVIEWED_QTY);
            if (reviewedQty > waitPickQty)
            {
                throw new BusinessException(C.R("复核数量大于可复核数量"));
            }
        }


        //验证解析出来的拣货明细中所属的订单明细是否允许复核
        private void CheckOrderDetailStatusValidity()
        {
            var orderLineIds = _pickDetails.Select(x => x.ORDER_LINE_ID).Distinct().ToList();         //订货明细

            // Finds involved order lines whose status is in the list that Init set. Any hit stops
            // the review, and the message names those line ids.
            var ids = _orderDetails.Where(f => orderLineIds.Contains(f.LINE_ID) && noProcessStatus.Contains(f.ORDER_STATUS_SC)).Select(c => c.LINE_ID).ToList();

            if (ids.Any())
            {
                throw new BusinessException($"明细行号:{string.Join(",", ids)},已关闭不能复核");
            }
        }

        //获取订单明细数
        private void SetOrderDetail()
        {
            _orderDetails = _repo.GetByQuery<shipping_order_detail>(x => x.SHIPPING_ORDER_ID == _requestDto.SHIPPING_ORDER_ID);
        }

        //获取序列号库存
        private void SetInvSerial()
        {
            // With several serial numbers, the lookup matches on serial number alone. With one,
            // the scanned value may also match LPN_ID, CARTON_NUMBER, CASE_ID or LOT_ATTR04, so a
            // single scan can return many serial rows of the SKU.
            if (_serialNos.Count > 1)
            {
                _invSerials = _repo.GetByQueryAsync<inv_serial>(
                    q => q.SKU_ID == _requestDto.SKU_ID
                         && _serialNos.Contains(q.SERIAL_NO)
                ).Result;
            }
            else if (_serialNos.Any())
            {
                var serialNo = _serialNos.First();

                _invSerials = _repo.GetByQueryAsync<inv_serial>(q => q.SKU_ID == _requestDto.SKU_ID &&
                           (q.SERIAL_NO == serialNo || q.LPN_ID == serialNo || q.CARTON_NUMBER == serialNo || q.CASE_ID == serialNo || q.LOT_ATTR04 == serialNo)).Result;
            }

            if (_invSerials != null && _invSerials.Any())
            {
                // When none of the found rows is New, any WaitingShipping row means the serial was
                // already reviewed, and otherwise it is reported as not existing. When no rows are
                // found, nothing is thrown here and _serialNos is left as it was.
                if (!_invSerials.Any(q => q.SERIAL_STATUS == InvSerialStatus.New))
                {
                    if (_invSerials.Any(q => q.SERIAL_STATUS == InvSerialStatus.WaitingShipping))
                    {
                        throw new BusinessException(string.Format(C.R("序列号:{0}已经复核过了"), _requestDto.SERIAL_NO));
                    }
                    else
                    {
                        throw new BusinessException(string.Format(C.R("序列号:{0}不存在"), _requestDto.SERIAL_NO));
                    }
                }
                // Keeps only the New rows and replaces _serialNos with their serial numbers, so a
                // container scan expands to the serials it holds.
                _invSerials = _invSerials.Where(q => q.SERIAL_STATUS == InvSerialStatus.New).ToList();
                _serialNos = _invSerials.Select(s => s.SERIAL_NO).ToList();

            }
        }

        private void CheckSerialAndSet()
        {
            if (string.IsNullOrEmpty(_requestDto.SERIAL_NO))
            {
                throw new BusinessException(C.R("序列号货品必须扫描序列号"));
            }

            LogEx.LogInfo("查询序列号库存开始时间" + DateTime.Now.ToString());
            SetInvSerial();
            LogEx.LogInfo("查询序列号库存结束时间" + DateTime.Now.ToString() + " 查询数量: " + _serialNos.Count.ToString());
            // An empty serial list after the lookup throws a plain Exception naming the scanned
            // value. Because Init leaves the list empty, this is the outcome whenever nothing has
            // filled _serialNos before the call.
            if (_serialNos == null || _serialNos.Count == 0)
            {
                throw new Exception("该序列号" + _requestDto.SERIAL_NO + "未匹配到库存!");
            }
        }




        //更新复核流程
        private void UpdateReviewFlow()
        {
            // The order's current status decides the Reviewed step. Reviewed completes it and
            // keeps an existing start time. PartReviewed marks it processing with a new start
            // time. Picked resets it to New with both times set to now. Any other status leaves
            // the fields as they are, though the step is still saved.
            var reviewStatus = _shippingOrder.ORDER_STATUS_SC;
            List<shipping_process_list> lists = _unity.CR(_shippingProcessListCrud).GetByQuery(d => d.ORDER_ID == _requestDto.SHIPPING_ORDER_ID, true).OrderBy(o => o.SEQ_NO).ToList();

            shipping_process_list l = lists.FirstOrDefault(q => q.EXECUTE_OPSTEP_SC == OrderStatus.Reviewed);
            if (l != null)
            {
                if (reviewStatus == OrderStatus.Reviewed)
                {
                    l.PROCESS_STATUS = ProcessStatus.Complete;
                    l.EXECUTE_E_DATE = DateTime.Now;
                    l.EXECUTE_B_DATE = !l.EXECUTE_B_DATE.HasValue ? DateTime.Now : l.EXECUTE_B_DATE;
                }
                else if (reviewStatus == OrderStatus.PartReviewed)
                {
                    l.PROCESS_STATUS = ProcessStatus.Processing;
                    l.EXECUTE_B_DATE = DateTime.Now;
                }
                else if (reviewStatus == OrderStatus.Picked)
                {
                    l.PROCESS_STATUS = ProcessStatus.New;
                    l.EXECUTE_B_DATE = DateTime.Now;
                    l.EXECUTE_E_DATE = DateTime.Now;
                }
                _unity.CR(_shippingProcessListCrud).Update(l);
                // The order's process header gets its flow recomputed from the step list ordered
                // by SEQ_NO, with type "OT". This happens only when a Reviewed step exists.
                shipping_process inbound_process = _unity.CR(_shippingProcessCrud).GetByID(_requestDto.SHIPPING_ORDER_ID);
                inbound_process.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(_requestDto.SHIPPING_ORDER_ID, inbound_process.ORDER_OPERATION_FLOW, lists, "OT");
                _unity.CR(_shippingProcessCrud).Update(inbound_process);
            }
        }


    }
}
