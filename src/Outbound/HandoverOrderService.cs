/*
 * Manages handover sheets (handover_order rows), which collect outbound shipping orders of one
 * carrier so they can be handed over and shipped together. A sheet can be created by hand,
 * generated in bulk with one per carrier, or built from hand labels. Waybill or carton scans add
 * detail lines and move the sheet, its cartons, orders and process steps to part-handed; a
 * confirmation moves them to handed, and later steps remove lines, close sheets or ship them.
 * Every collaborator is resolved from one IWmsWorkContext; changes are staged through _repo and
 * saved by _unitofWork.Commit. An instance keeps one sheet in _order once Init or AddHandoverOrder
 * sets it, and scans and confirmations guard each other through the "HandoverOrderScan" counter
 * and the "HandoverConfirm" lock.
 */
using FENLARIA.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common;
using Quantum.Framework;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Api;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 交接单
    /// </summary>
    public partial class HandoverOrderService : BaseService, IHandoverOrderService
    {
        /// <summary>
        /// Work context from which InitUnity resolves every other collaborator; AutoFillModelData
        /// also passes it to CommonMethod.
        /// </summary>
        private IWmsWorkContext _unity;
        private UnitOfWork<Model.Models.scmwmsContext> _unitofWork;
        private BaseService _baseService;
        private BaseDataServiceEx _baseDataEx;
        private CrudRepositoryBase _repo;
        private DTO_LOGIN_USER_INFO _user;
        private NextNumGenService _genService;
        private OutboundInfoService _outboundService;
        private OutboundFunction _outboundFunction;
        /// <summary>
        /// Warehouse configuration entity; only its WH_GID is read here, when cancelled orders are
        /// reverted during a scan.
        /// </summary>
        private wh_config whModel;
        /// <summary>
        /// The sheet this instance works on. Init loads it only while it is null, and
        /// AddHandoverOrder sets it when unset, so once set the instance keeps serving that sheet.
        /// </summary>
        private handover_order _order;
        /// <summary>
        /// Cache behind HandoverOrderDetails; Reset clears it.
        /// </summary>
        private List<handover_order_detail> _details;
        private ReviewService _reviewService;
        /// <summary>
        /// Waybill number kept by DeleteHandoverByWaybillNo only so that
        /// CheckHandoverOrderDetailExists can name it in its error.
        /// </summary>
        private string _waybillNo;
        /// <summary>
        /// Set through SetHandoverOptions. While it is null, DeleteHandoverDetail does not allow
        /// removing lines from a sheet in Handover status.
        /// </summary>
        private HandoverOptions _handoverOptions;
        /// <summary>
        /// Shipping order of the line being removed; DeleteHandoverDetail loads it and
        /// DeleteDetailUpdateShippingPackingStatus writes its new status back.
        /// </summary>
        private SCM.WMS7.Model.Models.shipping_order _shippingOrder;
        /// <summary>
        /// Warehouse query model from GetWh; its WH_GID scopes the HandoverConfirm lock, and it is
        /// passed to UpdateOrderStatusProcess for the wave status updates.
        /// </summary>
        private SCM.RoleManage.DTO.WHConfigQueryDTO _whModel;
        private IHandLabelOrderService handlabelService;

        public DTO_LOGIN_USER_INFO User
        {
            get
            {
                // Loaded from the login context on first read and cached. Several methods
                // overwrite _user directly with a fresh login user before they use it.
                if (_user == null)
                {
                    _user = UserContext.GetLoginUser();
                }
                return _user;
            }
        }

        /// <summary>
        /// Fills common audit and warehouse fields on an entity before insert: first CommonMethod
        /// with this work context, then the BaseService defaults.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData<T>(oraModel, _unity);
            base.AutoFillModelData(oraModel);
        }

        /// <summary>
        /// All dependencies are resolved in the constructor, so the work context passed in must
        /// already be able to resolve every type named in InitUnity.
        /// </summary>
        public HandoverOrderService(IWmsWorkContext unity)
        {
            this._unity = unity;
            InitUnity();
        }

        /// <summary>
        /// Null until Init or AddHandoverOrder has set the sheet.
        /// </summary>
        public handover_order HandoverOrder { get { return this._order; } }

        public List<handover_order_detail> HandoverOrderDetails
        {
            get
            {
                // Loads the lines of _order on first read, so _order must be set beforehand. The
                // list then stays cached until Reset runs.
                if (_details == null)
                {
                    _details = GetHandoverOrderDetailList(_order.HANDOVER_ID);
                }
                return _details;
            }
        }

        /// <summary>
        /// 交接复核清单
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <param name="displayType">true:显示交接单</param>
        /// <param name="handoverId"></param>
        /// <returns></returns>
        public List<HandoverChecklistQueryDto> GetByPageHandoverOrderDetailList(SearchParameters seachParameters, string displayType, string handoverId)
        {
            // Only the paging of the caller's search is copied; in the displayType "true" path the
            // single filter is the carrier of the given sheet, added below.
            var oriSeachParameters = new SearchParameters
            {
                PageInfo = seachParameters.PageInfo
            };

            var handoveroCheckListDto = new List<HandoverChecklistQueryDto>();
            List<shipping_packing_detail> packList = null;
            List<handover_order_detail> hordetailList = null;
            SCM.WMS7.Model.Models.shipping_order _shippingOrder = null;
            // Turns numeric order status codes into display names for HANDOVER_STATUS.
            var syscode = new SysCodeSetting(SysCodeSetting.SHIPPING_ORDER_STATUS, _unity);

            // 添加订单状态为已复核的数据
            if (string.IsNullOrEmpty(displayType) || displayType.ToLower() == "true")
            {
                // The sheet is read only for its CARRIER_ID, which then filters one page of
                // shipping_trade_partner rows.
                var handoverinfo = _repo.GetByID<handover_order>(handoverId);
                oriSeachParameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem("CARRIER_ID", Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equals, handoverinfo.CARRIER_ID));
                var shippingList = _repo.GetByPage<shipping_trade_partner>(oriSeachParameters);

                foreach (var shippingpartner in shippingList)
                {
                    var chkdto = new HandoverChecklistQueryDto();
                    _shippingOrder = _repo.GetByID<SCM.WMS7.Model.Models.shipping_order>(shippingpartner.SHIPPING_ORDER_ID);
                    // An order already in the result is skipped, so each SHIPPING_ORDER_ID appears
                    // at most once.
                    if (!handoveroCheckListDto.Any(x => x.SHIPPING_ORDER_ID == shippingpartner.SHIPPING_ORDER_ID))
                    {
                        var processlist = _repo.GetByID<SCM.WMS7.Model.Models.shipping_process>(shippingpartner.SHIPPING_ORDER_ID);
                        packList = _repo.GetByQuery<shipping_packing_detail>(s => s.SHIPPING_ORDER_ID == shippingpartner.SHIPPING_ORDER_ID);
                        hordetailList = _repo.GetByQuery<handover_order_detail>(x => x.SHIPPING_ORDER_ID == shippingpartner.SHIPPING_ORDER_ID);
                        // Because && binds tighter than ||, an order qualifies when its process
                        // has IS_ORDER_HANDOVER "Y" and it is Reviewed, or when it is Weighted, or
                        // when it is PartHands and has handover lines. For example, a Weighted
                        // order qualifies even without a shipping_process row.
                        if (processlist != null && processlist.IS_ORDER_HANDOVER == "Y" && _shippingOrder.ORDER_STATUS_SC == OrderStatus.Reviewed
                            || (_shippingOrder.ORDER_STATUS_SC == OrderStatus.Weighted || (_shippingOrder.ORDER_STATUS_SC == OrderStatus.PartHands && hordetailList.Any(x => x.SHIPPING_ORDER_ID == shippingpartner.SHIPPING_ORDER_ID))))
                        {
                            chkdto.SHIPPING_ORDER_ID = _shippingOrder.SHIPPING_ORDER_ID;
                            chkdto.EXTERNAL_ORDER_ID = _shippingOrder.EXTERNAL_ORDER_ID;
                            chkdto.HANDOVER_STATUS = syscode.GetDetailName(_shippingOrder.ORDER_STATUS_SC.ToString());
                            // YES_HANDOVER_NUMBER counts the order's handover lines on any sheet,
                            // and HANDOVER_NUMBER counts its packing lines; 2 and 3 read as two of
                            // three cartons handed.
                            chkdto.YES_HANDOVER_NUMBER = hordetailList.Count;
                            chkdto.HANDOVER_NUMBER = packList.Count;
                            handoveroCheckListDto.Add(chkdto);
                        }
                    }
                }
            }

            // 包含没有交完的记录
            if (displayType != null && displayType.ToLower() == "false")
            {
                var handoverDetailList = _repo.GetByPage<handover_order_detail>(seachParameters);
                foreach (var handoverdetail in handoverDetailList)
                {
                    var chkdto = new HandoverChecklistQueryDto();
                    if (!handoveroCheckListDto.Any(x => x.SHIPPING_ORDER_ID == handoverdetail.SHIPPING_ORDER_ID))
                    {
                        _shippingOrder = _repo.GetByID<SCM.WMS7.Model.Models.shipping_order>(handoverdetail.SHIPPING_ORDER_ID);
                        packList = _repo.GetByQuery<shipping_packing_detail>(s => s.SHIPPING_ORDER_ID == handoverdetail.SHIPPING_ORDER_ID);
                        hordetailList = _repo.GetByQuery<handover_order_detail>(x => x.SHIPPING_ORDER_ID == handoverdetail.SHIPPING_ORDER_ID);
                        if (_shippingOrder.ORDER_STATUS_SC == OrderStatus.PartHands)
                        {
                            chkdto.SHIPPING_ORDER_ID = _shippingOrder.SHIPPING_ORDER_ID;
                            chkdto.EXTERNAL_ORDER_ID = _shippingOrder.EXTERNAL_ORDER_ID;
                            chkdto.HANDOVER_STATUS = syscode.GetDetailName(_shippingOrder.ORDER_STATUS_SC.ToString());
                            chkdto.YES_HANDOVER_NUMBER = hordetailList.Count;
                            chkdto.HANDOVER_NUMBER = packList.Count;
                            handoveroCheckListDto.Add(chkdto);
                        }
                    }
                }
            }
            return handoveroCheckListDto;
        }

        public SCM.WMS7.DTO.Edit.HandoverOrderEditDTO GetHandoverOrderEditDTOById(string id)
        {
            // Maps the sheet row with the given id onto its edit DTO.
            var dto = _baseDataEx.GetEditModel<handover_order, SCM.WMS7.DTO.Edit.HandoverOrderEditDTO>(id);
            return dto;
        }

        /// <summary>
        /// 交接单查询: the handover orders matching the search.
        /// </summary>
        public List<SCM.WMS7.DTO.Query.HandoverOrderQueryDTO> SearchHandoverOrder(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<handover_order, SCM.WMS7.DTO.Query.HandoverOrderQueryDTO>(seachParameters);
        }

        /// <summary>
        /// 交接单明细查询: the handover order lines matching the search.
        /// </summary>
        public List<HandoverOrderDetailQueryDTO> GetHandoverOrderDetailList(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<handover_order_detail, HandoverOrderDetailQueryDTO>(seachParameters);
        }

        public SCM.WMS7.DTO.Query.HandoverOrderQueryDTO GetHandoverOrderQueryDTOById(string handId)
        {
            // Returns the sheet as a query DTO with its lines mapped through WmsAutoMapper; a
            // sheet without lines gets an empty HandoverOrderDetailList.
            var dto = _baseDataEx.GetEditModel<handover_order, SCM.WMS7.DTO.Query.HandoverOrderQueryDTO>(handId);
            dto = dto.ToConvertValue<SCM.WMS7.DTO.Query.HandoverOrderQueryDTO>();
            dto.HandoverOrderDetailList = new List<HandoverOrderDetailQueryDTO>();
            if (dto != null)
            {
                List<handover_order_detail> handoverOrderDetails = _repo.GetByQuery<handover_order_detail>(s => s.HANDOVER_ID == handId);
                if (handoverOrderDetails != null && handoverOrderDetails.Count > 0)
                {
                    var handoverOrderDetailsDto = WmsAutoMapper.Mapper.Map<List<SCM.WMS7.Model.Models.handover_order_detail>, List<SCM.WMS7.DTO.Query.HandoverOrderDetailQueryDTO>>(handoverOrderDetails);
                    dto.HandoverOrderDetailList.AddRange(handoverOrderDetailsDto);
                }
            }
            return dto;
        }

        /// <summary>
        /// With a HANDOVER_ID the method edits an existing sheet, which must still be New; without
        /// one it creates a sheet for a carrier that is allowed to generate orders. Both paths
        /// commit. It returns the sheet id, or null when adto is null.
        /// </summary>
        public string AddHandoverOrder(HandoverOrderEditDTO adto)
        {
            if (adto != null)
            {
                var handoverorder = new handover_order();
                if (!string.IsNullOrEmpty(adto.HANDOVER_ID))
                {
                    handoverorder = _repo.GetByID<handover_order>(adto.HANDOVER_ID);
                    if (handoverorder == null)
                    {
                        throw new BusinessException(C.R("Outbound_000006"));
                    }
                    // Sheets are edited only while New; the message names the sheet.
                    if (handoverorder.HANDOVER_STATUS != HandoverStatus.New.ToString())
                    {
                        throw new BusinessException(string.Format("{0}," + C.R("Outbound_000021"), handoverorder.HANDOVER_ID));
                    }
                    // The DTO is mapped over the loaded entity, and the status is then forced back
                    // to New, so the DTO cannot move the sheet forward.
                    WmsAutoMapper.Mapper.Map<HandoverOrderEditDTO, handover_order>(adto, handoverorder);
                    handoverorder.HANDOVER_STATUS = HandoverStatus.New.ToString();
                    CommonMethod.AutoFillModelData<handover_order>(handoverorder, _unity, true);
                    _repo.Update(handoverorder);
                    _unitofWork.Commit();
                }
                else
                {
                    // 如果承运商本身不允许生成订单，则返回：交接单XXXX,承运商不允许生成交接单
                    var carrier = _repo.GetByID<carrier>(adto.CARRIER_ID);
                    // A carrier that is missing, or whose IS_GENERATE_ORDER is not "Y" after
                    // trimming, is refused.
                    if (carrier == null || (carrier.IS_GENERATE_ORDER.Trim() != "Y"))
                    {
                        throw new BusinessException(string.Format(C.R("Outbound_000022"), handoverorder.HANDOVER_ID));
                    }
                    WmsAutoMapper.Mapper.Map<HandoverOrderEditDTO, handover_order>(adto, handoverorder);
                    // InsertHandoverOrder assigns the next "HANDOVER_ORDER" number when the id is
                    // empty and adds the sheet's status rows.
                    InsertHandoverOrder(new List<handover_order>() { handoverorder });
                    // The generated id is written back to the DTO, which is also what the method
                    // returns.
                    adto.HANDOVER_ID = handoverorder.HANDOVER_ID;
                    _unitofWork.Commit();
                }
                // Remembers the sheet when the instance holds none yet. BatchHandoverNoOrder
                // relies on this, because the Init calls in its scans then reuse this sheet.
                if (_order == null)
                {
                    _order = handoverorder;
                }
            }

            return adto?.HANDOVER_ID;
        }

        /// <summary>
        /// Each id is handled on its own, and every exception is turned into an "N" result for that
        /// id, so one bad id does not stop the rest. Only sheets still in New status are deleted.
        /// </summary>
        public List<SyncResult> DeleteHandoverOrder(List<string> Ids)
        {
            List<SyncResult> resultList = new List<SyncResult>();
            foreach (var id in Ids)
            {
                try
                {
                    var handoverorder = _repo.GetByID<handover_order>(id);
                    if (handoverorder == null)
                    {
                        throw new BusinessException(C.R("Outbound_000006"));
                    }
                    if (handoverorder.HANDOVER_STATUS != HandoverStatus.New.ToString())
                    {
                        // The message shows the sheet's current status, not its id.
                        throw new BusinessException(string.Format("{0}," + C.R("Outbound_000023"), handoverorder.HANDOVER_STATUS));
                    }

                    // Removes the sheet's status rows (keyed by ORDER_ID), its detail lines and
                    // the sheet itself, all matched on the given id.
                    CommonMethod.Delete(_unity, new Dictionary<Type, string>
                    {
                        {typeof(handover_order_status), "ORDER_ID" },
                        {typeof(handover_order_detail), "HANDOVER_ID" },
                        {typeof(handover_order), "HANDOVER_ID" }
                    }, id);

                    resultList.Add(new SyncResult() { DATA_ID = id, IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    resultList.Add(new SyncResult() { DATA_ID = id, IS_OK = "N", ERROR_MSG = ex.Message });
                }

            }
            return resultList;
        }

        /// <summary>
        /// All or nothing. When any found sheet is outside status codes "10" and "50", nothing is
        /// closed, and the single returned result is "N" with an empty DATA_ID and the exception
        /// text. Ids that match no sheet get no result.
        /// </summary>
        public List<SyncResult> CloseHandoverOrder(List<string> Ids)
        {
            List<SyncResult> syncResult = new List<SyncResult>();
            try
            {

                if (Ids != null && Ids.Count > 0)
                {
                    _user = UserContext.GetLoginUser();

                    List<handover_order> hoList = _repo.GetByQuery<handover_order>(s => Ids.Contains(s.HANDOVER_ID));

                    if (hoList != null && hoList.Count > 0)
                    {
                        // HANDOVER_STATUS is stored as a string, so the allowed codes are compared
                        // as strings.
                        List<handover_order> cancelList = hoList.Where(s => !new List<string>() { "10", "50" }.Contains(s.HANDOVER_STATUS)).ToList();

                        if (cancelList != null && cancelList.Count > 0)
                        {
                            //弹出错误信息：XXX,XXXX,XXXX状态不允许执行该操作
                            var handoverIds = cancelList.Select(s => s.HANDOVER_ID).ToList().Distinct().ToList();
                            throw new BusinessException(string.Format(C.R("Outbound_000024"), string.Join(",", handoverIds)));
                        }

                        // The Closed status rows of all requested sheets are loaded once and then
                        // matched to each sheet in memory.
                        List<handover_order_status> handoverStatusList = _repo.GetByQuery<handover_order_status>(q => Ids.Contains(q.ORDER_ID) && q.STATUS == HandoverStatus.Closed);

                        foreach (var ho in hoList)
                        {
                            ho.HANDOVER_STATUS = HandoverStatus.Closed.ToString();
                            ho.UPDATED_DATE = DateTime.Now;
                            ho.UPDATED_BY = _user.UserID;
                            _repo.Update(ho);

                            // The sheet's Closed status row, when present, gets begin and end
                            // times of now, marking the step as executed.
                            var syscode = handoverStatusList.FirstOrDefault(f => f.ORDER_ID == ho.HANDOVER_ID);
                            if (syscode != null)
                            {
                                syscode.EXECUTE_B_DATE = DateTime.Now;
                                syscode.EXECUTE_E_DATE = DateTime.Now;
                                syscode.EXECUTE_BY = _user.UserID;
                                syscode.UPDATED_DATE = DateTime.Now;
                                syscode.UPDATED_BY = _user.UserID;
                                _repo.Update(syscode);
                            }

                            syncResult.Add(new SyncResult { DATA_ID = ho.HANDOVER_ID, IS_OK = "Y" });
                        }
                        // A single commit covers every sheet, so the sheets are closed together or
                        // not at all.
                        _unitofWork.Commit();
                    }

                }
            }
            catch (Exception ex)
            {
                syncResult.Add(new SyncResult { DATA_ID = "", IS_OK = "N", ERROR_MSG = ex.Message });
            }

            return syncResult;
        }

        /// <summary>
        /// Ships every order listed on the selected sheets through OutboundInfoService.Shipping and
        /// marks the sheets Shipped only when no order fails. The result is one row carrying all
        /// ids on success, one "N" row otherwise, or an empty list when no ids are given or
        /// Shipping returns nothing.
        /// </summary>
        public List<SyncResult> ShippingById(List<string> orderIds)
        {
            List<SyncResult> syncResult = new List<SyncResult>();
            if (orderIds != null && orderIds.Count > 0)
            {
                _user = UserContext.GetLoginUser();
                var whConfig = _unity.Resolve<SCM.RoleManage.DTO.WHConfigQueryDTO>();

                string ids = string.Join(",", orderIds);

                // Only sheets that are PartHandover, Handover or PartShipped can ship; the other
                // requested ids are ignored.
                List<string> hstatus = new List<string>() { HandoverStatus.PartHandover.ToString(), HandoverStatus.Handover.ToString(), HandoverStatus.PartShipped.ToString() };
                List<handover_order> handoverOrderList = _repo.GetByQuery<handover_order>(s => orderIds.Contains(s.HANDOVER_ID) && hstatus.Contains(s.HANDOVER_STATUS));
                if (handoverOrderList == null || handoverOrderList.Count < 1)
                {
                    // When none of the requested sheets is in a shippable status, a single "N"
                    // result covering all requested ids is returned.
                    syncResult.Add(new SyncResult { DATA_ID = ids, IS_OK = "N", ERROR_MSG = C.R("Outbound_000026") });
                    return syncResult;
                }

                var shippableIds = handoverOrderList.Select(h => h.HANDOVER_ID).ToList();
                // Distinct order ids across the lines of all shippable sheets; they are passed to
                // Shipping as one comma-joined string.
                var shorderidss = _repo.GetByQuery<handover_order_detail>(s => shippableIds.Contains(s.HANDOVER_ID)).Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                // Ships every order on the sheets that passed the status filter. Sheets are
                // marked Shipped only when no order fails.
                var shippingResult = _outboundService.Shipping(string.Join(",", shorderidss), whConfig, "SHIPPING_ORDER");
                string messages = string.Empty;
                if (shippingResult.Count > 0)
                {
                    if (shippingResult.FirstOrDefault(s => s.IS_OK == "N") == null)
                    {
                        // Status rows are looked up by the requested ids, so only sheets that
                        // passed the status filter are matched in the loop.
                        List<handover_order_status> handoverStatusList = _repo.GetByQuery<handover_order_status>(q => orderIds.Contains(q.ORDER_ID) && q.STATUS == HandoverStatus.Shipped);
                        foreach (var ho in handoverOrderList)
                        {
                            ho.HANDOVER_STATUS = HandoverStatus.Shipped.ToString();
                            ho.UPDATED_DATE = DateTime.Now;
                            ho.UPDATED_BY = _user.UserID;
                            _repo.Update(ho);

                            var handoverStatus = handoverStatusList.FirstOrDefault(f => f.ORDER_ID == ho.HANDOVER_ID);
                            if (handoverStatus != null)
                            {
                                handoverStatus.EXECUTE_B_DATE = DateTime.Now;
                                handoverStatus.EXECUTE_E_DATE = DateTime.Now;
                                handoverStatus.EXECUTE_BY = _user.UserID;
                                handoverStatus.UPDATED_DATE = DateTime.Now;
                                handoverStatus.UPDATED_BY = _user.UserID;
                                _repo.Update(handoverStatus);

                            }

                        }
                        _unitofWork.Commit();
                        syncResult.Add(new SyncResult { DATA_ID = ids, IS_OK = "Y" });
                        return syncResult;
                    }
                }

                // Reached only when some order failed. With mixed results the message is the
                // partial-failure text plus the first failure's error; when all failed it is the
                // first result's error. For example, results Y, N, Y give the partial text and the
                // error of the second order. The sheets keep their status in both cases.
                if (shippingResult.Count > 0)
                {
                    if (shippingResult.FirstOrDefault(s => s.IS_OK == "Y") != null)
                    {
                        var message = shippingResult.FirstOrDefault(s => s.IS_OK == "N").ERROR_MSG;
                        messages = C.R("Outbound_000027") + message;
                    }
                    else
                    {
                        messages = shippingResult[0].ERROR_MSG;
                    }
                }

                if (!string.IsNullOrEmpty(messages))
                {
                    syncResult.Add(new SyncResult { DATA_ID = "", IS_OK = "N", ERROR_MSG = messages });
                }
            }

            return syncResult;
        }

        /// <summary>
        /// 交接单生成按钮
        /// </summary>
        /// <param name="carrierIds"></param>
        /// <param name="ordertypes"></param>
        /// <returns></returns>
        public HandoverListQueryDTO GetHandoverGenerateOrderList(List<string> carrierIds, List<string> ordertypes)
        {
            // Preview only: it counts the carriers that could get a sheet and lists today's open
            // sheets, without writing anything.
            var HandoverList = new HandoverListQueryDTO();
            List<v_shipping_list> orderList = GetShippingOrderList(carrierIds, ordertypes);
            List<string> handsOrders = GetHandsOrders(orderList);
            List<carrier> carrierList = GetGeneratrCarrier(orderList, handsOrders);
            var daysHstatus = new List<string>() { HandoverStatus.New.ToString(), HandoverStatus.PartHandover.ToString() };
            // Today's sheets are New or PartHandover sheets whose CREATED_DATE has today's
            // "yyyy-MM-dd" date. The date test runs in memory on the returned list, and a null
            // CREATED_DATE never matches.
            List<handover_order> HandoverOrderList = _repo.GetByQuery<handover_order>(q => daysHstatus.Contains(q.HANDOVER_STATUS)).Where(q => q.CREATED_DATE?.ToString("yyyy-MM-dd") == DateTime.Now.ToString("yyyy-MM-dd")).ToList();
            QueryHandoverList(HandoverList, carrierList, HandoverOrderList);

            return HandoverList;
        }

        /// <summary>
        /// 交接单生成
        /// </summary>
        /// <param name="carrierIds"></param>
        /// <param name="ordertypes"></param>
        public HandoverListQueryDTO GenerateHandoverOrderList(List<string> carrierIds, List<string> ordertypes)
        {
            // First removes stale New sheets, then creates one New sheet for each eligible carrier
            // that has none of today's open sheets. It returns the counts plus the list of today's
            // and the new sheets.
            var HandoverList = new HandoverListQueryDTO();
            List<v_shipping_list> orderList = GetShippingOrderList(carrierIds, ordertypes);
            List<string> handsOrders = GetHandsOrders(orderList);
            List<carrier> carrierList = GetGeneratrCarrier(orderList, handsOrders);
            // New sheets not created today are selected for deletion. A null CREATED_DATE yields
            // null, which differs from today's string, so those sheets are selected as well.
            List<handover_order> HandoverOrderList = _repo.GetByQuery<handover_order>(q => q.HANDOVER_STATUS == HandoverStatus.New.ToString()).Where(q => q.CREATED_DATE?.ToString("yyyy-MM-dd") != DateTime.Now.ToString("yyyy-MM-dd")).ToList();
            if (HandoverOrderList != null && HandoverOrderList.Count > 0)
            {
                var handoverIds = HandoverOrderList.Select(s => s.HANDOVER_ID).ToList().Distinct().ToList();
                // BatchDelete removes the handover_order rows with these ids, and the commit
                // stores this before today's sheets are read again.
                _repo.BatchDelete<handover_order>(d => handoverIds.Contains(d.HANDOVER_ID));
                _unitofWork.Commit();
            }
            var daysHstatus = new List<string>() { HandoverStatus.New.ToString(), HandoverStatus.PartHandover.ToString() };
            List<handover_order> HandoverOrderList2 = _repo.GetByQuery<handover_order>(q => daysHstatus.Contains(q.HANDOVER_STATUS)).Where(q => q.CREATED_DATE?.ToString("yyyy-MM-dd") == DateTime.Now.ToString("yyyy-MM-dd")).ToList();
            // The counts are filled before the new sheets exist, so PLAN_GENERATE_HANDOVER_NUM and
            // GENERATE_HANDOVER_NUM describe the state before generation.
            QueryHandoverList(HandoverList, carrierList, HandoverOrderList2);
            //先添加生成订单 并生成订单号
            List<handover_order> handoverorderList = SetHandoverOrder(carrierList, HandoverOrderList2);
            InsertHandoverOrder(handoverorderList);
            _unitofWork.Commit();
            var carrierHandover = new List<CarrierHandoverList>();
            foreach (var iteam in handoverorderList)
            {
                carrierHandover.Add(new CarrierHandoverList
                {
                    CARRIER_ID = iteam.CARRIER_ID,
                    HANDOVER_ID = iteam.HANDOVER_ID,
                    CARRIER_NAME = iteam.CARRIER_NAME
                });
            }
            // The new sheets are appended after today's existing sheets, which QueryHandoverList
            // has already put into the list.
            HandoverList.CarrierHandoverList.AddRange(carrierHandover);
            HandoverList.CREATED_HANDOVER_NUM = handoverorderList.Count;
            return HandoverList;
        }

        /// <summary>
        /// 扫描交接单
        /// </summary>
        /// <param name="handoverId"></param>
        /// <param name="waybillNo"></param>
        /// <returns></returns>
        public SyncResult ExecuteScanHandover(string handoverId, string waybillNo, string caseNo, string handoverType = "WaybillNo")
        {
            // Takes the HandoverConfirm lock of this sheet with NoWait and releases it at once, so
            // a scan does not start while a confirmation of the same sheet holds that lock.
            CheckHandoverConfirmDoing(handoverId);

            // While the using block runs, the "HandoverOrderScan" counter for this sheet is
            // raised. HandoverConfirm checks the same key through CheckHandoverScanDoing before it
            // proceeds.
            using (var atomicLock = FunctionStatusProxyService.QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager("HandoverOrderScan", handoverId, null, 10, true))
            {
                atomicLock.Init(handoverId, null, 5);
                atomicLock.SetWhId(CommonMethod.GetWhGid(_unity));
                atomicLock.Increment();
                _user = UserContext.GetLoginUser();
                var userGid = UserContext.GetUserSessionID();
                var syscode = CommonMethod.GetSysCodeDictonary("HandoverStatus", _unity);

                // Loads the sheet only when the instance holds none, so a sheet set earlier by
                // AddHandoverOrder is reused.
                Init(handoverId);

                CheckHandoverOrderExist();
                // Closed sheets are rejected first, and then anything other than New or
                // PartHandover.
                CheckHandoverStatus(HandoverStatus.New, HandoverStatus.PartHandover);

                // The same waybill or case number cannot be scanned twice onto this sheet.
                CheckWaybillHasHandoverd(waybillNo);
                CheckCaseHasHandoverd(caseNo);
                syscode = CommonMethod.GetSysCodeDictonary("OrderStatus", _unity);
                var shorderids = new List<string>();
                var status = 0;
                List<shipping_packing_detail> packingList = null;
                //查询装箱中是否存在此数据
                if (!string.IsNullOrWhiteSpace(waybillNo))
                {
                    packingList = _repo.GetByQuery<shipping_packing_detail>(s => s.WAYBILL_NO == waybillNo);
                }
                else
                {
                    packingList = _repo.GetByQuery<shipping_packing_detail>(s => s.CARTON_NO == caseNo);
                }

                handover_order handoandover = _repo.GetByID<handover_order>(handoverId);
                // H_UDF1 holds the scan type of the sheet's first scan (UpdateOrderStatusProcess
                // writes it). Later scans of another type are refused, while an empty H_UDF1
                // accepts any type.
                if (!string.IsNullOrWhiteSpace(handoandover.H_UDF1) && handoandover.H_UDF1 != handoverType)
                {
                    throw new BusinessException(C.R("交接失败，该交接单类型不正确!"));
                }

                List<shipping_order> shippingOrderList = null;
                // Without packing lines, orders are found by their WAYBILL_NO field, which can
                // hold several comma-separated numbers. Contains narrows the query, and the split
                // then needs an exact match: "W1,W2" matches a scan of W2, while "W12" does not
                // match W1.
                if (packingList==null || packingList.Count<1)
                {
                    shippingOrderList = _repo.GetByQuery<shipping_order>(s => s.WAYBILL_NO.Contains(waybillNo));
                    shippingOrderList = shippingOrderList.Where(p => p.WAYBILL_NO.Split(',').Contains(waybillNo)).ToList();
                    if (shippingOrderList == null || shippingOrderList.Count < 1)
                    {
                        if (handoverType == "CaseNo")
                        {
                            throw new BusinessException(C.R("扫描的箱号号有误!"));
                        }
                        throw new BusinessException(C.R("Outbound_000028"));
                    }

                    shorderids = shippingOrderList.Select(s => s.SHIPPING_ORDER_ID).ToList();
                    // The later "already handed" test reads the first order's ORDER_STATUS_SC on
                    // this path and the first carton's CARTON_STATUS on the packing path.
                    status = shippingOrderList.FirstOrDefault().ORDER_STATUS_SC;
                }
                else
                {
                    shorderids = packingList.Select(s => s.SHIPPING_ORDER_ID).ToList();
                    shippingOrderList = _repo.GetByQuery<shipping_order>(s => shorderids.Contains(s.SHIPPING_ORDER_ID));
                    status = packingList.FirstOrDefault().CARTON_STATUS;
                }

                // Cancellation records are applied to the loaded orders, and IS_CANCEL is read
                // from those same objects next.
                _outboundFunction.InterceptOrderByCancelOrderRecord(_unity, shippingOrderList, BusinessOrderType.Outbound.ToString(), true);
                var cancelOrders = shippingOrderList.FindAll(s => s.IS_CANCEL == "Y");
                var messages = string.Empty;
                if (cancelOrders != null && cancelOrders.Any())
                {
                    // Cancelled orders that are PartReviewed or Reviewed have their picking,
                    // allocation and moves reverted and are dropped from the scan. Their ids go
                    // into the message that returns with the result; cancelled orders in other
                    // statuses stay in the lists.
                    var handSatus = new List<int> { OrderStatus.PartReviewed, OrderStatus.Reviewed };
                    var upsortIds = cancelOrders.Where(c => handSatus.Contains(c.ORDER_STATUS_SC)).Select(s => s.SHIPPING_ORDER_ID)?.ToList();
                    if (upsortIds != null && upsortIds.Any())
                    {
                        messages = string.Format(C.R("Outbound_000029"), string.Join(",", upsortIds));
                        try
                        {
                            _reviewService.RevertPickAllocateMove(cancelOrders.Select(o => o.SHIPPING_ORDER_ID).ToList(), "", whModel.WH_GID);
                            shorderids.RemoveAll(upsortIds);
                            shippingOrderList.RemoveAll(cancelOrders);
                        }
                        catch (Exception ex)
                        {
                            // A failed revert stops the scan, with the inner message wrapped in
                            // the resource text.
                            throw new BusinessException(string.Format(C.R("Outbound_000030"), ex.Message));
                        }
                        if (!shippingOrderList.Any())
                        {
                            // When every order was dropped, the scan fails with the collected
                            // message and the "[ERROR0001]" suffix.
                            return new SyncResult() { DATA_ID = handoverId, IS_OK = "N", ERROR_MSG = messages + "[ERROR0001]" };
                        }
                    }
                }

                // Orders with IS_SHIPPING_ALLOWED "N" are dropped and named in the message; if
                // nothing remains, the scan fails the same way as above.
                var shippingOrderListStatusIsClose = shippingOrderList.Where(s => s.IS_SHIPPING_ALLOWED == "N").ToList();
                if (!StringHelper.IsEmpty(shippingOrderListStatusIsClose))
                {
                    var shippingOrderIdListStatusIsClose = shippingOrderListStatusIsClose.Select(s => s.SHIPPING_ORDER_ID).ToList();
                    messages += string.Format(C.R("出库单:[{0}]已被出库限制!"), string.Join(",", shippingOrderIdListStatusIsClose));

                    shorderids.RemoveAll(shippingOrderIdListStatusIsClose);
                    shippingOrderList.RemoveAll(shippingOrderListStatusIsClose);
                    if (!shippingOrderList.Any())
                    {
                        return new SyncResult() { DATA_ID = handoverId, IS_OK = "N", ERROR_MSG = messages + "[ERROR0001]" };
                    }
                }

                // A scan whose status equals CartonStatus.Hands always ends here with an
                // exception. It names the sheet that already holds the waybill or carton, or
                // reports that the handover line is missing.
                if (status == CartonStatus.Hands)
                {
                    List<handover_order_detail> handoverOrderDetail = null;
                    if (!string.IsNullOrWhiteSpace(waybillNo))
                    {
                        handoverOrderDetail = _repo.GetByQuery<handover_order_detail>(s => s.WAYBILL_NO == waybillNo);
                    }
                    else if (!string.IsNullOrWhiteSpace(caseNo))
                    {
                        handoverOrderDetail = _repo.GetByQuery<handover_order_detail>(s => s.CASE_ID == caseNo);
                    }
                    //如果交接单明细已存在，并且状态是交接，提示交接单XXX已交接
                    if (!handoverOrderDetail.Any())
                    {
                        if (string.IsNullOrWhiteSpace(caseNo))
                        {
                            throw new BusinessException(string.Format(C.R("Outbound_000031"), waybillNo));
                        }

                        throw new BusinessException(C.R("数据异常:箱号" + caseNo + "状态为交接，交接明细数据不存在"));
                    }
                    else
                    {
                        throw new BusinessException(C.R(string.Format(C.R("Outbound_000032"), handoverOrderDetail.FirstOrDefault().HANDOVER_ID)));
                    }
                }

                // Any Cancelled, Closed or Shipped order among the scanned ones blocks the whole
                // scan.
                List<int> orderstatus = new List<int>() { CommonStatus.Cancelled, CommonStatus.Closed, OrderStatus.Shipped };
                var shippingOrderList1 = _repo.GetByQuery<shipping_order>(s => shorderids.Contains(s.SHIPPING_ORDER_ID) && orderstatus.Contains(s.ORDER_STATUS_SC));
                if (shippingOrderList1 != null && shippingOrderList1.Count > 0)
                {
                    throw new BusinessException(C.R(string.Format(C.R("Outbound_000033"), string.Join(",", shippingOrderList1.Select(s => s.SHIPPING_ORDER_ID).ToArray()))));
                }

                // Orders whose DISEASE_TYPE_SC is "HANDOVER", compared without case, block the
                // scan.
                List<shipping_order> ordersList = shippingOrderList.Where(s => !string.IsNullOrEmpty(s.DISEASE_TYPE_SC) && s.DISEASE_TYPE_SC.ToUpper() == "HANDOVER").ToList();
                if (ordersList != null && ordersList.Count > 0)
                {
                    throw new BusinessException(C.R(string.Format(C.R("Outbound_000034"), string.Join(",", ordersList.Select(s => s.SHIPPING_ORDER_ID).ToArray()))));
                }

                //校验出库单流程中是否有交接流程
                var processs = _repo.GetByIDs<shipping_process_list>(s => s.ORDER_ID, shorderids);
                foreach (var shipping_order_id in shorderids)
                {
                    if (!processs.Where(q => q.ORDER_ID == shipping_order_id && q.EXECUTE_OPSTEP_SC == OrderOptionStep.Hands).Any())
                    {
                        throw new BusinessException(C.R(string.Format(C.R("Outbound_000035"), string.Join(",", processs.Select(s => s.ORDER_ID).ToArray()))));
                    }
                }

                //判断出库单和交接单的承运商不一致时提示报错。
                var shippingTradePartner = _repo.GetByIDs<shipping_trade_partner>(s => s.SHIPPING_ORDER_ID, shorderids);

                var shippingTradePartnerList = shippingTradePartner.Where(s => s.CARRIER_ID != _order.CARRIER_ID).ToList();
                if (shippingTradePartnerList != null && shippingTradePartnerList.Count > 0)
                {
                    throw new BusinessException(C.R(string.Format(C.R("Outbound_000036"), string.Join(",", shippingTradePartnerList.Select(s => s.SHIPPING_ORDER_ID).ToArray()))));
                }

                //拣货流程中，有称重 提示 当前XXX需要称重，还未执行称重流程
                var shipping_process_weight = processs.Where(s => s.EXECUTE_OPSTEP_SC == OrderOptionStep.Weight).FirstOrDefault();
                if (shipping_process_weight != null && shipping_process_weight.PROCESS_STATUS != CartonStatus.Complete)
                {
                    throw new BusinessException(C.R("当前运单/箱号需要称重,还未执行称重流程!"));
                }

                //拣货流程中，有复核 提示 当前XXX需要复核,还未执行复核流程
                var shipping_process_review = processs.Where(s => s.EXECUTE_OPSTEP_SC == OrderOptionStep.Review).FirstOrDefault();
                if (shipping_process_review != null && shipping_process_review.PROCESS_STATUS != CartonStatus.Complete)
                {
                    throw new BusinessException(C.R("当前运单/箱号需要复核,还未执行复核流程!"));
                }

                //查询按箱的数据
                var shippingpackingList = new List<shipping_packing_detail>();
                var ownerids = new List<string>();
                var skuids = new List<string>();

                //验证货品是否失效
                shippingpackingList = CheckSkuIsActive(shorderids, ownerids, skuids);

                //如果交接单 存在其它交接单对应出库单已交接提示，请撤回或更新出库单XX已交接的其它交接单 提示信息   
                var handoverOrderDetailOtherList = _repo.GetByQuery<handover_order_detail>(s => shorderids.Contains(s.SHIPPING_ORDER_ID))
                    .Where(q => q.HANDOVER_ID != handoverId).ToList();
                if (handoverOrderDetailOtherList != null && handoverOrderDetailOtherList.Count > 0)
                {
                    throw new BusinessException(C.R(string.Format(C.R("Outbound_000039"), string.Join(",", handoverOrderDetailOtherList.Select(s => s.SHIPPING_ORDER_ID).ToArray()))));
                }

                // Must run after CheckSkuIsActive, because it reads the owner and SKU lists that
                // call fills.
                CustomizationCheck(shorderids, ownerids, skuids);

                List<shipping_packing_detail> shippingpackingList1 = null;
                if (!string.IsNullOrWhiteSpace(waybillNo))
                {
                    shippingpackingList1 = shippingpackingList.Where(p => p.WAYBILL_NO == waybillNo).ToList();
                }
                else {
                    shippingpackingList1 = shippingpackingList.Where(p => p.CARTON_NO== caseNo).ToList();
                }

                // The packing lines are narrowed to the scanned waybill or carton. When none of
                // them match, all packing lines of the orders are handed over.
                if (shippingpackingList1 != null && shippingpackingList1.Any())
                {
                    shippingpackingList = shippingpackingList1;
                }

                //更新交接单
                InsertHandoverDetail(handoverId, waybillNo, caseNo, shippingpackingList, shippingOrderList, shippingTradePartner);
                _unitofWork.Commit();

                //更新状态流程
                UpdateOrderStatusProcess(HandoverStatus.PartHandover, _order, handoverType, shippingOrderList,
                    processs, shippingpackingList, _user, _whModel, _repo, _unitofWork, _unity);

                // For carton scans, the result reports whether every carton of that order is now
                // Hands, through IsLastCaseId. When no carton matched the scanned number, the
                // plain success result is returned.
                if (!string.IsNullOrWhiteSpace(caseNo))
                {
                    var shippingOrder = shippingpackingList1.FirstOrDefault(x => x.CARTON_NO == caseNo);
                    if (shippingOrder != null)
                    {
                        if (_repo.GetByQuery<shipping_packing_detail>(s => s.SHIPPING_ORDER_ID == shippingOrder.SHIPPING_ORDER_ID).All(s => s.CARTON_STATUS == CartonStatus.Hands))
                        {
                            return new SyncResult() { DATA_ID = handoverId, IS_OK = "Y", ShippingOrderId = shippingOrder.SHIPPING_ORDER_ID, IsLastCaseId = true, ERROR_MSG = messages };
                        }
                        else
                        {
                            return new SyncResult() { DATA_ID = handoverId, IS_OK = "Y", ShippingOrderId = shippingOrder.SHIPPING_ORDER_ID, IsLastCaseId = false, ERROR_MSG = messages };
                        }
                    }
                }
                return new SyncResult() { DATA_ID = handoverId, IS_OK = "Y", ERROR_MSG = messages };
            }
        }

        private void CheckWaybillHasHandoverd(string waybillNo)
        {
            // Looks only at lines of the current sheet; the same waybill on another sheet is
            // caught later by the other-sheet check.
            if (!string.IsNullOrEmpty(waybillNo))
            {
                var exits = _repo.GetQueryableByQuery<handover_order_detail>(n => n.HANDOVER_ID == _order.HANDOVER_ID && n.WAYBILL_NO == waybillNo).Any();
                if (exits)
                {
                    throw new BusinessException(string.Format(C.R("交接单{0}已扫描运单号[{1}]"), _order.HANDOVER_ID, waybillNo));
                }
            }
        }
        /// <summary>
        /// 验证箱号是否已交接
        /// </summary>
        /// <param name="caseNo"></param>
        private void CheckCaseHasHandoverd(string caseNo)
        {
            // Same test as for waybills, matched on the line's CASE_ID.
            if (!string.IsNullOrEmpty(caseNo))
            {
                var exits = _repo.GetQueryableByQuery<handover_order_detail>(n => n.HANDOVER_ID == _order.HANDOVER_ID && n.CASE_ID == caseNo).Any();
                if (exits)
                {
                    throw new BusinessException(string.Format(C.R("交接单{0}已扫描箱号[{1}]"), _order.HANDOVER_ID, caseNo));
                }
            }
        }

        //交接单确认验证仓库是否 此交接单正在被处理
        private void CheckHandoverConfirmDoing(string handOverId)
        {
            // The lock is disposed right after Lock, so this only tests that no confirmation is
            // running for the sheet, scoped to the warehouse in _whModel.
            using (var atomicLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("HandoverConfirm", handOverId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                atomicLock.SetWhId(_whModel.WH_GID);
                atomicLock.SetRelatedCondition(true);
                atomicLock.Lock();
            }
        }

        /// <summary>
        /// 交接单确认: under the "HandoverConfirm" lock that scans test, after a running scan ends, a
        /// partly handed sheet and its orders, cartons and flows move to Handover (UpdateOrderStatusProcess).
        /// </summary>
        public SyncResult HandoverConfirm(string handoverId, string HandoverType)
        {
            // The lock stays held for the whole confirmation. Scans see it through
            // CheckHandoverConfirmDoing, and this method in turn waits on the scan counter.
            using (var atomicLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("HandoverConfirm", handoverId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                atomicLock.SetWhId(_whModel.WH_GID);
                atomicLock.Lock();
                CheckHandoverScanDoing(handoverId);
                _user = UserContext.GetLoginUser();
                Init(handoverId);
                CheckHandoverOrderExist();
                // Only a PartHandover sheet can be confirmed, so a sheet with no scans yet is
                // refused.
                CheckHandoverStatus(HandoverStatus.PartHandover);
                var details = GetHandoverOrderDetailList(handoverId);
                var orderIds = details.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                var waybillNos = details.Where(s => !string.IsNullOrEmpty(s.WAYBILL_NO)).Select(s => s.WAYBILL_NO).Distinct().ToList();
                var caseIds = details.Where(s => !string.IsNullOrEmpty(s.CASE_ID)).Select(s => s.CASE_ID).Distinct().ToList();
                // For TTID "BD", cartons without a waybill that are not yet handed get lines
                // first; this runs before the packing lines below are read.
                CustomizationOfHandoverConfirm(_user, handoverId, _repo.GetByQuery<shipping_packing_detail>(s => orderIds.Contains(s.SHIPPING_ORDER_ID)));
                // Only cartons of the sheet's orders whose waybill or carton number appears on the
                // sheet's lines are moved to Hands.
                var packingDetails = _repo.GetByQuery<shipping_packing_detail>(s => orderIds.Contains(s.SHIPPING_ORDER_ID) && (waybillNos.Contains(s.WAYBILL_NO) || caseIds.Contains(s.CARTON_NO)));
                var orders = _repo.GetByQuery<shipping_order>(s => orderIds.Contains(s.SHIPPING_ORDER_ID));
                var processes = _repo.GetByQuery<shipping_process_list>(s => orderIds.Contains(s.ORDER_ID));
                UpdateOrderStatusProcess(HandoverStatus.Handover, _order, HandoverType, orders, processes, packingDetails, _user, _whModel, _repo, _unitofWork, _unity);
                return new SyncResult { DATA_ID = handoverId, IS_OK = "Y" };
            }
        }

        /// <summary>
        /// 删除交接单明细
        /// </summary>
        /// <param name="handoverId"></param>
        /// <param name="waybillNo"></param>
        /// <returns></returns>
        public SyncResult DeleteHandoverDetail(string handoverId, string waybillNo)
        {
            // Removes every line with this waybill from the sheet and rolls the sheet, the
            // cartons, the packings and the orders' Hands steps back. When no other lines remain,
            // the sheet goes back to New; otherwise it stays PartHandover with recomputed totals.
            _user = UserContext.GetLoginUser();
            var userSessionId = UserContext.GetUserSessionID();

            handover_order handover = _repo.GetByID<handover_order>(handoverId);
            if (handover != null)
            {
                // A sheet that exists must be PartHandover; an unknown id passes this check.
                if (handover.HANDOVER_STATUS != HandoverStatus.PartHandover.ToString())
                {
                    throw new BusinessException(C.R(string.Format(C.R("Outbound_000040"), handoverId)));
                }
            }

            // hDetailsTemp holds the lines that remain after the removal; when it is empty, the
            // sheet loses all its lines.
            List<handover_order_detail> hDetails = _repo.GetByQuery<handover_order_detail>(x => x.HANDOVER_ID == handoverId);
            List<handover_order_detail> hDetailsTemp = hDetails.Where(x => x.WAYBILL_NO != waybillNo).ToList();
            if (handover != null && hDetailsTemp.Count == 0)
            {
                handover.HANDOVER_STATUS = HandoverStatus.New.ToString();
                handover.HANDOVER_BY = _user.UserID;
                // HANDOVER_DATE and UPDATED_DATE are filled only when they are still empty.
                handover.HANDOVER_DATE = handover.HANDOVER_DATE ?? DateTime.Now;
                handover.UPDATED_DATE = handover.UPDATED_DATE ?? DateTime.Now;
                handover.UPDATED_BY = _user.UserID;
                handover.TOTAL_ORDER_COUNT = decimal.Zero;
                handover.TOTAL_PACKAGE_COUNT = decimal.Zero;
                handover.TOTAL_SKU_COUNT = decimal.Zero;
                handover.TOTAL_WEIGHT = decimal.Zero;
                _repo.Update(handover);

                // The PartHandover status row of the sheet is turned back into a New row.
                var handoverStatus = _repo.GetByQuery<handover_order_status>(q => q.ORDER_ID == handoverId && q.STATUS == HandoverStatus.PartHandover).FirstOrDefault();
                if (handoverStatus != null)
                {
                    handoverStatus.STATUS = HandoverStatus.New;
                    handoverStatus.EXECUTE_B_DATE = DateTime.Now;
                    handoverStatus.EXECUTE_BY = _user.UserID;
                    handoverStatus.UPDATED_DATE = DateTime.Now;
                    handoverStatus.UPDATED_BY = _user.UserID;
                    _repo.Update(handoverStatus);
                }
                //查询明细的出库单ID 计算状态

                var shippingOrderIds = hDetails.Where(x => x.WAYBILL_NO == waybillNo).Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                List<shipping_packing_detail> spDetailList = _repo.GetByQuery<shipping_packing_detail>(x => shippingOrderIds.Contains(x.SHIPPING_ORDER_ID) && x.WAYBILL_NO == waybillNo);
                List<shipping_order> sorderList = _repo.GetByIDs<shipping_order>(s => s.SHIPPING_ORDER_ID, shippingOrderIds);
                List<shipping_process_list> shippingProcessList = _repo.GetByIDs<shipping_process_list>(s => s.ORDER_ID,shippingOrderIds);

                // The packing status falls back by the completed steps: New, then Weighted when
                // Weight is complete, then Reviewed when Review is complete, with Review taking
                // priority.
                int status = OrderStatus.New;
                // Cartons of the removed waybill become Complete again, or Weight when the order's
                // Weight step is complete.
                spDetailList.ForEach(x =>
                {
                    x.CARTON_STATUS = CartonStatus.Complete;
                });
                var processModel = shippingProcessList.FirstOrDefault(s => s.EXECUTE_OPSTEP_SC == OrderOptionStep.Weight);
                if (processModel != null && processModel.PROCESS_STATUS == ProcessStatus.Complete)
                {
                    spDetailList.ForEach(x =>
                    {
                        x.CARTON_STATUS = CartonStatus.Weight;
                    });
                    status = OrderStatus.Weighted;
                }

                var processModel2 = shippingProcessList.FirstOrDefault(s => s.EXECUTE_OPSTEP_SC == OrderOptionStep.Review);
                if (processModel2 != null && processModel2.PROCESS_STATUS == ProcessStatus.Complete)
                {
                    status = OrderStatus.Reviewed;
                }
                List<string> spackId = spDetailList.Select(s => s.SHIPPING_PACKING_ID).Distinct().ToList();
                _repo.GetByIDs<shipping_packing>(s => s.SHIPPING_PACKING_ID, spackId).ForEach(x =>
                        {
                            x.PACKING_STATUS_SC = status;
                        });

                foreach (var orderitem in sorderList)
                {
                    // Each order's Hands step goes back to New, and the order's operation flow
                    // string is rebuilt from its steps in SEQ_NO order.
                    shipping_process_list spList = shippingProcessList.Find(q => q.ORDER_ID == orderitem.SHIPPING_ORDER_ID && q.EXECUTE_OPSTEP_SC == OrderStatus.Hands);
                    spList.PROCESS_STATUS = ProcessStatus.New;
                    spList.EXECUTE_B_DATE = DateTime.Now;
                    _repo.Update(spList);

                    var orderModel = _repo.GetByID<shipping_process>(orderitem.SHIPPING_ORDER_ID);

                    List<shipping_process_list> processList = shippingProcessList.Where(s => s.ORDER_ID == orderitem.SHIPPING_ORDER_ID).OrderBy(p => p.SEQ_NO).ToList();
                    orderModel.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(orderitem.SHIPPING_ORDER_ID, orderModel.ORDER_OPERATION_FLOW, processList, "OT");
                }
            }
            else
            {
                // Here the orders come from the removed waybill's details, so only cartons of this
                // waybill that belong to those orders are reset.
                List<string> shippingOrderIds = hDetails.Where(x => x.WAYBILL_NO == waybillNo).Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                List<shipping_packing_detail> spDetailList = _repo.GetByQuery<shipping_packing_detail>(x => shippingOrderIds.Contains(x.SHIPPING_ORDER_ID) && x.WAYBILL_NO == waybillNo);
                handover.HANDOVER_STATUS = HandoverStatus.PartHandover.ToString();
                handover.HANDOVER_BY = _user.UserID;
                handover.HANDOVER_DATE = handover.HANDOVER_DATE ?? DateTime.Now;
                handover.UPDATED_DATE = handover.UPDATED_DATE ?? DateTime.Now;
                handover.UPDATED_BY = _user.UserID;
                // Totals are recomputed from the remaining lines: distinct orders, distinct
                // waybills, and the sum of line quantities.
                handover.TOTAL_ORDER_COUNT = hDetailsTemp.Select(s => s.SHIPPING_ORDER_ID).Distinct().Count();
                handover.TOTAL_PACKAGE_COUNT = hDetailsTemp.Select(s => s.WAYBILL_NO).Distinct().Count();
                handover.TOTAL_SKU_COUNT = hDetailsTemp.Sum(s => s.TOTAL_ORDER_QTY);
                // Weight is reduced by the removed cartons rather than recomputed; for example
                // 12.5 minus 2.0 for the removed cartons gives 10.5.
                handover.TOTAL_WEIGHT = handover.TOTAL_WEIGHT - spDetailList.Sum(s => s.CARTON_WEIGHT);
                _repo.Update(handover);

                List<shipping_order> sorderList = _repo.GetByIDs<shipping_order>(s => s.SHIPPING_ORDER_ID, shippingOrderIds);
                var spList = _repo.GetByIDs<shipping_process_list>(s => s.ORDER_ID, shippingOrderIds);


                spDetailList.ForEach(p =>
                {
                    p.CARTON_STATUS = CartonStatus.Complete;
                });
                var processModel = spList.FirstOrDefault(s => s.EXECUTE_OPSTEP_SC == OrderOptionStep.Weight);
                if (processModel != null && processModel.PROCESS_STATUS == CartonStatus.Complete)
                {
                    spDetailList.ForEach(p =>
                    {
                        p.CARTON_STATUS = CartonStatus.Weight;
                    });
                }

                List<string> spackId = spDetailList.Select(s => s.SHIPPING_PACKING_ID).Distinct().ToList();
                var shippingPacking = _repo.GetByIDs<shipping_packing>(s => s.SHIPPING_PACKING_ID, spackId);

                shippingPacking.ForEach(p =>
                {
                    // Packings of the removed cartons become PartHands while other lines remain on
                    // the sheet.
                    p.PACKING_STATUS_SC = OrderStatus.PartHands;
                });

                foreach (var orderitem in sorderList)
                {
                    // The Hands step stays Processing, since the sheet still holds lines.
                    shipping_process_list spListovModel = spList.Find(q => q.ORDER_ID == orderitem.SHIPPING_ORDER_ID && q.EXECUTE_OPSTEP_SC == OrderStatus.Hands);
                    spListovModel.PROCESS_STATUS = ProcessStatus.Processing;
                    spListovModel.EXECUTE_B_DATE = DateTime.Now;
                    _repo.Update(spListovModel);

                    var orderModel = _repo.GetByID<shipping_process>(orderitem.SHIPPING_ORDER_ID);

                    List<shipping_process_list> processList = spList.Where(s => s.ORDER_ID == orderitem.SHIPPING_ORDER_ID).OrderBy(p => p.SEQ_NO).ToList();
                    orderModel.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(orderitem.SHIPPING_ORDER_ID, orderModel.ORDER_OPERATION_FLOW, processList, "OT");
                }
            }
            // The lines are deleted only after the status updates, which read them above; one
            // commit then saves everything.
            _repo.BatchDelete<handover_order_detail>(x => x.HANDOVER_ID == handoverId && x.WAYBILL_NO == waybillNo);

            _unitofWork.Commit();

            return new SyncResult() { DATA_ID = handoverId, IS_OK = "Y" };
        }

        /// <summary>
        /// 扫描交接单重复执行等待超时后报错处理
        /// </summary>
        /// <param name="handoverId"></param>
        private void CheckHandoverScanDoing(string handoverId)
        {
            // Waits on the "HandoverOrderScan" counter of the sheet, retrying once. A scan still
            // running therefore keeps HandoverConfirm from going on.
            using (var atomicLock = FunctionStatusProxyService.QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager<OrderOperationDesc>("HandoverOrderScan", handoverId))
            {
                atomicLock.SetWhId(CommonMethod.GetWhGid(_unity));
                atomicLock.MakesureNoUsing(FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);
            }
        }

        /// <summary>
        /// 客制化处理交接流程BD
        /// </summary>
        /// <param name="user"></param>
        /// <param name="handoverId"></param>
        /// <param name="packingDetails"></param>
        private void CustomizationOfHandoverConfirm(DTO_LOGIN_USER_INFO user, string handoverId, List<shipping_packing_detail> packingDetails)
        {
            //客制化处理 处理交接流程BD
            if ("BD" == user.TTID.ToUpper())
            {
                // Applies only when the user's TTID is "BD". Cartons of the sheet's orders that
                // have no waybill and are not yet Hands are marked Hands and get lines on the
                // sheet, which are then committed.
                var packingDetailsList = packingDetails.Where(s => (s.CARTON_STATUS != CartonStatus.Hands)
                    && string.IsNullOrEmpty(s.WAYBILL_NO)).ToList();
                if (!packingDetailsList.Any())
                {
                    return;
                }

                // The HashSet keeps each order id once for the order and trade-partner lookups.
                var orderIds = new HashSet<string>();
                foreach (var packingDetail in packingDetailsList)
                {
                    packingDetail.CARTON_STATUS = CartonStatus.Hands;
                    if (!orderIds.Contains(packingDetail.SHIPPING_ORDER_ID))
                    {
                        orderIds.Add(packingDetail.SHIPPING_ORDER_ID);
                    }
                }
                var shippingOrderList = _repo.GetByQuery<shipping_order>(s => orderIds.Contains(s.SHIPPING_ORDER_ID));
                var shippingtradePartnerList = _repo.GetByIDs<shipping_trade_partner>(s => s.SHIPPING_ORDER_ID, orderIds.ToList());
                // No scanned number is passed, so each new line takes its CASE_ID and WAYBILL_NO
                // from the order's first carton in the list.
                InsertHandoverDetail(handoverId, null, null, packingDetailsList, shippingOrderList, shippingtradePartnerList);
                _unitofWork.Commit();

            }
        }

        /// <summary>
        /// 客制化判断 sku是否再复核中被打标进行操作判断
        /// </summary>
        /// <param name="shorderids"></param>
        /// <param name="ownerids"></param>
        /// <param name="skuids"></param>
        private void CustomizationCheck(List<string> shorderids, List<string> ownerids, List<string> skuids)
        {
            // For TTID "BD", an order whose SO_UDF7 appears in the comma list SKU_UDF8 of any
            // matching SKU is blocked. For example, SKU_UDF8 "A,B" with SO_UDF7 "B" throws.
            List<sku_udf> skuudf = null;
            //客制化判断 sku是否再复核中被打标进行操作判断
            if ("BD" == _user.TTID.ToUpper())
            {
                var shippingUdfList = _repo.GetByIDs<shipping_udf>(s => s.SHIPPING_ORDER_ID, shorderids);

                //循环出库单
                if (shippingUdfList != null && shippingUdfList.Count > 0)
                {
                    foreach (var shippingUdf in shippingUdfList)
                    {
                        if (shippingUdf != null && !string.IsNullOrEmpty(shippingUdf.SO_UDF7))
                        {
                            // The same owner and SKU filter is queried again for every order with
                            // SO_UDF7 set, and empty entries in SKU_UDF8 are skipped when it is
                            // split.
                            skuudf = _repo.GetByQuery<sku_udf>(s => ownerids.Contains(s.OWNER_ID) && skuids.Contains(s.SKU_ID)).ToList();

                            if (skuudf != null && skuudf.Count > 0)
                            {
                                foreach (var udf in skuudf)
                                {
                                    if (!string.IsNullOrEmpty(udf.SKU_UDF8) && udf.SKU_UDF8.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList().Contains(shippingUdf.SO_UDF7))
                                    {
                                        throw new BusinessException(C.R(string.Format(C.R("Outbound_000044"), shippingUdf.SHIPPING_ORDER_ID, udf.SKU_ID)));
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private List<shipping_packing_detail> CheckSkuIsActive(List<string> shorderids, List<string> ownerids, List<string> skuids)
        {
            // Clear and AddRange change the lists the caller passed, which is how
            // ExecuteScanHandover gets the owners and SKUs back; a null argument is replaced by a
            // list the caller never sees.
            ownerids = ownerids ?? new List<string>();
            skuids = skuids ?? new List<string>();
            ownerids.Clear();
            skuids.Clear();

            var shippingpackingList = _repo.GetByQuery<shipping_packing_detail>(s => shorderids.Contains(s.SHIPPING_ORDER_ID));

            //如果存在装箱数据，则按照装箱数据进行验证失效货品
            if (shippingpackingList != null && shippingpackingList.Count > 0)
            {
                // When packing exists, SKUs come from packing detail lines that match both a
                // packing id and a carton number of the orders' packing lines.
                var packids = shippingpackingList.Select(s => s.SHIPPING_PACKING_ID);
                var cartonnos = shippingpackingList.Select(s => s.CARTON_NO);
                var packdetaillist = _repo.GetByQuery<shipping_packing_detail_list>(s => packids.Contains(s.SHIPPING_PACKING_ID) && cartonnos.Contains(s.CARTON_NO));

                if (packdetaillist != null && packdetaillist.Count > 0)
                {
                    ownerids.AddRange(packdetaillist.Select(s => s.OWNER_ID).Distinct());
                    skuids.AddRange(packdetaillist.Select(s => s.SKU_ID).Distinct());

                    // Owners and SKUs are matched as two separate sets, so owners {O1,O2} and SKUs
                    // {S1,S2} also check O2 with S1. Any matching SKU whose IS_ACTIVE is not "Y"
                    // blocks the scan.
                    var skulist = _repo.GetByQuery<sku>(s => ownerids.Contains(s.OWNER_ID) && skuids.Contains(s.SKU_ID)).Where(q => q.IS_ACTIVE != "Y").ToList();
                    if (skulist != null && skulist.Count > 0)
                    {
                        var delSkuIds = skulist.Select(s => s.SKU_ID).Distinct().ToList();
                        throw new BusinessException(C.R(string.Format(C.R("Outbound_000045"), string.Join(",", delSkuIds))));
                    }
                }
            }
            else
            {
                // Without packing lines, the SKUs come from the order detail lines instead.
                var shippingorderdetail = _repo.GetByQuery<shipping_order_detail>(s => shorderids.Contains(s.SHIPPING_ORDER_ID));
                ownerids.AddRange(shippingorderdetail.Select(s => s.OWNER_ID).Distinct());
                skuids.AddRange(shippingorderdetail.Select(s => s.SKU_ID).Distinct());
                var skulist = _repo.GetByQuery<sku>(s => ownerids.Contains(s.OWNER_ID) && skuids.Contains(s.SKU_ID)).Where(q => q.IS_ACTIVE != "Y").ToList();
                if (skulist != null && skulist.Count > 0)
                {
                    var delSkuIds = skulist.Select(s => s.SKU_ID).Distinct().ToList();
                    throw new BusinessException(C.R(string.Format(C.R("Outbound_000045"), string.Join(",", delSkuIds))));
                }
            }

            // Returns all packing lines of the orders, which may be an empty list.
            return shippingpackingList;
        }

        /// <summary>
        /// 插入交接单明细
        /// </summary>
        /// <param name="handoverId"></param>
        /// <param name="waybillNo"></param>
        /// <param name="caseNo"></param>
        /// <param name="packingDList"></param>
        /// <param name="sorder"></param>
        /// <param name="partners"></param>
        private void InsertHandoverDetail(string handoverId, string waybillNo, string caseNo, List<shipping_packing_detail> packingDList, List<SCM.WMS7.Model.Models.shipping_order> sorder, List<SCM.WMS7.Model.Models.shipping_trade_partner> partners)
        {
            // Adds one line per order, built from the first packing line of that order. Orders
            // without packing lines are skipped, and nothing is committed here.
            var horderdetail = _repo.GetByQuery<handover_order_detail>(s => s.HANDOVER_ID == handoverId);

            decimal linenumber = horderdetail == null || horderdetail.Count == 0 ? 0 : horderdetail.FirstOrDefault(x => x.LINE_ID == horderdetail.Max(xx => xx.LINE_ID)).LINE_ID;
            linenumber += 1;
            foreach (var order in sorder)
            {
                // The order's trade partner supplies the customer fields; the code expects one to
                // be in partners.
                shipping_trade_partner shippingparnter = partners.Where(s => s.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID).FirstOrDefault();
                shipping_packing_detail p = packingDList.Where(s => s.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID).FirstOrDefault();
                if (p != null)
                {
                    shipping_udf shippingUdf = _repo.GetByID<shipping_udf>(order.SHIPPING_ORDER_ID);

                    var handoverdetail = new SCM.WMS7.Model.Models.handover_order_detail();
                    handoverdetail.HANDOVER_ID = handoverId;
                    handoverdetail.LINE_ID = linenumber++;
                    handoverdetail.SHIPPING_ORDER_ID = order.SHIPPING_ORDER_ID;
                    handoverdetail.EXTERNAL_ORDER_ID = order.EXTERNAL_ORDER_ID;
                    handoverdetail.ORDER_STATUS_SC = HandoverStatus.New;
                    handoverdetail.CUSTOMER_ID = shippingparnter.CUSTOMER_ID;
                    handoverdetail.CUSTOMER_NAME = shippingparnter.CUSTOMER_NAME;
                    handoverdetail.CUSTOMER_PHONE = shippingparnter.CUSTOMER_PHONE;
                    // Scanned numbers win, and the carton's own CASE_ID and WAYBILL_NO are used
                    // only when no number was scanned.
                    if (!string.IsNullOrWhiteSpace(caseNo))
                    {
                        handoverdetail.CASE_ID = caseNo;
                    }
                    else
                    {
                        handoverdetail.CASE_ID = p.CARTON_NO;
                    }
                    if (!string.IsNullOrWhiteSpace(waybillNo))
                    {
                        handoverdetail.WAYBILL_NO = waybillNo;
                    }
                    else
                    {
                        handoverdetail.WAYBILL_NO = p.WAYBILL_NO;
                    }
                    // A null CARTON_QTY counts as 0, and the line weight is the carton's
                    // theoretical weight.
                    handoverdetail.TOTAL_ORDER_QTY = p.CARTON_QTY.GetValueOrDefault();
                    handoverdetail.WEIGHT = p.THEORY_WEIGHT;
                    handoverdetail.SOC_REMARK = shippingUdf != null ? shippingUdf.SO_REMARK : "";
                    handoverdetail.IS_EDI_SYNC = "N";
                    handoverdetail.HANDOVER_LABEL = p.HANDLABEL_ID;
                    AutoFillModelData(handoverdetail);
                    _repo.Insert(handoverdetail);
                }

            }
        }

        /// <summary>
        /// 同步状态和流程
        ///  流程中【交】状态 > 0 ，交接单状态 ：‘部分交接’
        ///  流程中【交】状态 = 0 ，交接单状态 ：‘交接’
        /// </summary>
        /// <param name="handStatus"></param>
        /// <param name="handover"></param>
        /// <param name="handoverType"></param>
        /// <param name="sorderList"></param>
        /// <param name="shippingProcessList"></param>
        /// <param name="spdetailList"></param>
        /// <param name="loginUser"></param>
        /// <param name="whModel"></param>
        /// <param name="repo"></param>
        /// <param name="unitOfWork"></param>
        /// <param name="unity"></param>
        private void UpdateOrderStatusProcess(int handStatus, handover_order handover, string handoverType, List<shipping_order> sorderList, List<shipping_process_list> shippingProcessList, List<shipping_packing_detail> spdetailList, DTO_LOGIN_USER_INFO loginUser, SCM.RoleManage.DTO.WHConfigQueryDTO whModel, CrudRepositoryBase repo, UnitOfWork<Model.Models.scmwmsContext> unitOfWork, IWmsWorkContext unity)
        {
            // Writes a scan or confirmation result through to the sheet, its totals and status
            // row, the cartons, the packings, the orders, their Hands steps and waves, then
            // commits. Statuses of packings and orders are only ever raised here.
            string handoverId = handover.HANDOVER_ID;
            // Status and handover fields are touched only when the sheet's status changes, and the
            // dates keep any value already set.
            if (handover.HANDOVER_STATUS != handStatus.ToString())
            {
                handover.HANDOVER_STATUS = handStatus.ToString();
                handover.HANDOVER_BY = loginUser.UserID;
                handover.HANDOVER_DATE = handover.HANDOVER_DATE ?? DateTime.Now;
                handover.UPDATED_DATE = handover.UPDATED_DATE ?? DateTime.Now;
                handover.UPDATED_BY = loginUser.UserID;
                repo.Update(handover);
            }

            var handoverOrderDetailList = repo.GetByQuery<handover_order_detail>(s => s.HANDOVER_ID == handoverId).ToList();
            var waybillnos = handoverOrderDetailList.Select(s => s.WAYBILL_NO).Distinct().ToList();
            // Takes every packing line that shares a waybill with any of the sheet's lines;
            // TOTAL_WEIGHT below sums their CARTON_WEIGHT.
            var shippingPaingdetailList = repo.GetByQuery<shipping_packing_detail>(s => waybillnos.Contains(s.WAYBILL_NO));//装箱单装箱明细表
            var shpackId = shippingPaingdetailList.Select(s => s.SHIPPING_PACKING_ID).Distinct().ToList();
            var carronid = shippingPaingdetailList.Select(s => s.CARTON_NO).Distinct().ToList();
            var shippingpackinglist = repo.GetByQuery<shipping_packing_detail_list>(s => shpackId.Contains(s.SHIPPING_PACKING_ID) && carronid.Contains(s.CARTON_NO));//装箱单明细表
            handover.TOTAL_ORDER_COUNT = handoverOrderDetailList.Select(s => s.SHIPPING_ORDER_ID).Distinct().Count();//交过订单的总数
            // The package count is distinct waybills for "WaybillNo" and distinct case ids for
            // "CaseNo"; any other type leaves TOTAL_PACKAGE_COUNT unchanged.
            if (handoverType == "WaybillNo")
            {
                handover.TOTAL_PACKAGE_COUNT = handoverOrderDetailList.Select(s => s.WAYBILL_NO).Distinct().Count();//包裹总数
            }
            else if (handoverType == "CaseNo")
            {
                handover.TOTAL_PACKAGE_COUNT = handoverOrderDetailList.Select(s => s.CASE_ID).Distinct().Count();//箱号总数
            }

            handover.TOTAL_SKU_COUNT = handoverOrderDetailList.Sum(s => s.TOTAL_ORDER_QTY);//货品数量
            // TOTAL_WEIGHT is the weight of the cartons of every waybill on the sheet.
            handover.TOTAL_WEIGHT = shippingPaingdetailList.Sum(s => s.CARTON_WEIGHT);//实际重量
            // The first scan type is stored and then enforced by ExecuteScanHandover; a null type
            // leaves the field empty.
            if (string.IsNullOrWhiteSpace(handover.H_UDF1))
            {
                handover.H_UDF1 = handoverType; ;
            }
            repo.Update(handover);

            if (handStatus == HandoverStatus.Handover)
            {
                // On confirmation every line of the sheet is marked Handover.
                handoverOrderDetailList.ForEach(p =>
                {
                    p.ORDER_STATUS_SC = HandoverStatus.Handover;
                });
            }

            // The sheet's Handover status row gets a begin time at the first partial scan and an
            // end time on confirmation.
            var handoverStatus = repo.GetByQuery<handover_order_status>(q => q.ORDER_ID == handoverId && q.STATUS == HandoverStatus.Handover).FirstOrDefault();
            if (handoverStatus != null)
            {
                if (handoverStatus.EXECUTE_B_DATE == null || handoverStatus.EXECUTE_B_DATE == DateTime.MinValue)
                {
                    if (handStatus == HandoverStatus.PartHandover)
                    {
                        handoverStatus.EXECUTE_B_DATE = DateTime.Now;
                        handoverStatus.EXECUTE_BY = _user.UserID;
                        handoverStatus.UPDATED_DATE = DateTime.Now;
                        handoverStatus.UPDATED_BY = _user.UserID;
                    }
                }
                if (handStatus == HandoverStatus.Handover)
                {
                    handoverStatus.EXECUTE_E_DATE = DateTime.Now;
                }
                repo.Update(handoverStatus);
            }


            //明细装箱更新状态
            spdetailList.ForEach(p =>
            {
                p.CARTON_STATUS = CartonStatus.Hands;
            });
            var packingIds = spdetailList.Select(s => s.SHIPPING_PACKING_ID).Distinct().ToList();
            var packingList = repo.GetByIDs<shipping_packing>(s => s.SHIPPING_PACKING_ID,packingIds);
            foreach (var packing in packingList)
            {
                if (handStatus == HandoverStatus.Handover)
                {
                    // Packings and orders are raised to Hands or PartHands only when below that
                    // code, so one already at a higher status keeps it.
                    if (packing.PACKING_STATUS_SC < OrderStatus.Hands)
                    {
                        packing.PACKING_STATUS_SC = OrderStatus.Hands;
                    }
                }
                else
                {
                    if (packing.PACKING_STATUS_SC < OrderStatus.PartHands)
                    {
                        packing.PACKING_STATUS_SC = OrderStatus.PartHands;
                    }
                }
                repo.Update(packing);
            }

            //更新出库单状态明细数量 更新状态流程
            sorderList.ForEach(p =>
            {
                if (handStatus == HandoverStatus.Handover)
                {
                    if (p.ORDER_STATUS_SC < OrderStatus.Hands)
                    {
                        p.ORDER_STATUS_SC = OrderStatus.Hands;
                    }
                }
                else
                {
                    if (p.ORDER_STATUS_SC < OrderStatus.PartHands)
                    {
                        p.ORDER_STATUS_SC = OrderStatus.PartHands;
                    }
                }
            }); 

            foreach (var orderitem in sorderList)
            {
                // The order's Hands step is expected to exist; ExecuteScanHandover checks this
                // before calling.
                shipping_process_list process = shippingProcessList.Find(q => q.ORDER_ID == orderitem.SHIPPING_ORDER_ID && q.EXECUTE_OPSTEP_SC == OrderStatus.Hands);

                // Handover completes the step and keeps any earlier begin time, and PartHandover
                // sets it Processing with a new begin time. Callers in this class pass only these
                // two values.
                if (handStatus == HandoverStatus.Handover)
                {
                    process.PROCESS_STATUS = ProcessStatus.Complete;
                    process.EXECUTE_E_DATE = DateTime.Now;
                    process.EXECUTE_B_DATE = process.EXECUTE_B_DATE ?? DateTime.Now;
                }
                else if (handStatus == HandoverStatus.PartHandover)
                {
                    process.PROCESS_STATUS = ProcessStatus.Processing;
                    process.EXECUTE_B_DATE = DateTime.Now;
                }
                else if (handStatus <= OrderStatus.Reviewed)
                {
                    //恢复为原状态
                    process.PROCESS_STATUS = ProcessStatus.New;
                    process.EXECUTE_B_DATE = DateTime.Now;
                    process.EXECUTE_E_DATE = DateTime.Now;
                }
                repo.Update(process);

                shipping_process order = repo.GetByID<shipping_process>(orderitem.SHIPPING_ORDER_ID);
                List<shipping_process_list> processList = shippingProcessList.Where(s => s.ORDER_ID == orderitem.SHIPPING_ORDER_ID).OrderBy(p => p.SEQ_NO).ToList();
                // The operation flow string is rebuilt from the order's steps in SEQ_NO order,
                // using "OT".
                order.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(orderitem.SHIPPING_ORDER_ID, order.ORDER_OPERATION_FLOW, processList, "OT");

                repo.Update(order);
                repo.Update(orderitem);
            }


            // Each distinct wave of the orders gets an asynchronous status update; orders without
            // WAVE_ID are skipped.
            var wavegidList = sorderList.Where(w => !string.IsNullOrEmpty(w.WAVE_ID)).Select(p => p.WAVE_ID)?.Distinct().ToList();
            var outUnity = unity.Resolve<OutboundCommonMethod>();
            foreach (var wavegid in wavegidList)
            {
                outUnity.AsyncUpdateWaveStatus(wavegid, whModel);
            }


            unitOfWork.Commit();
        }

        /// <summary>
        /// 插入交接单
        /// </summary>
        /// <param name="handoverorderList"></param>
        private void InsertHandoverOrder(List<handover_order> handoverorderList)
        {
            // Inserts each sheet, giving it the next "HANDOVER_ORDER" number when its id is empty,
            // and creates its status rows. Nothing is committed here.
            foreach (handover_order handoverorder in handoverorderList)
            {
                if (string.IsNullOrEmpty(handoverorder.HANDOVER_ID))
                {
                    handoverorder.HANDOVER_ID = _genService.GenNextNumStr("HANDOVER_ORDER");
                }
                AutoFillModelData(handoverorder);
                _repo.Insert(handoverorder);

                //生成交接单状态
                List<handover_order_status> handstatus = _repo.GetByQuery<handover_order_status>(s => s.ORDER_ID == handoverorder.HANDOVER_ID);
                // Status rows are added only when the sheet has none yet: one per HANDOVER_STATUS
                // system code except codes "20" and "40".
                if (handstatus == null || handstatus.Count == 0)
                {
                    //插入交接单状态
                    var hostatus = new SCM.WMS7.Service.Common.SysCodeSetting(SCM.WMS7.Service.Common.SysCodeSetting.HANDOVER_STATUS);
                    var syscodedetlist = hostatus.Details;
                    var invalidStatuses = new List<string>() { "20", "40" };
                    foreach (var syscodedetal in syscodedetlist)
                    {
                        if (!invalidStatuses.Contains(syscodedetal.SYS_CODE))
                        {
                            var handoverorderstatus = new SCM.WMS7.Model.Models.handover_order_status();
                            handoverorderstatus.GUID = Guid.NewGuid().ToString("N");
                            handoverorderstatus.SEQ_NO = Convert.ToDecimal(syscodedetal.SEQ_NO);
                            // SYS_CODE is parsed as an int, so a non-numeric code throws here.
                            handoverorderstatus.STATUS = int.Parse(syscodedetal.SYS_CODE);
                            handoverorderstatus.STATUS_NAME = syscodedetal.SYS_CODE_DESCR_CH;
                            handoverorderstatus.ORDER_ID = handoverorder.HANDOVER_ID;
                            handoverorderstatus.WH_ID = handoverorder.WH_ID;
                            // The row for code "10" is stamped as executed at creation, with
                            // EXECUTE_BY set to the sheet's WH_ID.
                            if (syscodedetal.SYS_CODE == "10")
                            {
                                handoverorderstatus.EXECUTE_BY = handoverorder.WH_ID;
                                handoverorderstatus.EXECUTE_B_DATE = DateTime.Now;
                                handoverorderstatus.EXECUTE_E_DATE = DateTime.Now;
                            }
                            AutoFillModelData(handoverorderstatus);
                            _repo.Insert(handoverorderstatus);

                        }
                    }

                }
            }
        }

        /// <summary>
        /// 获取可生成交接单的承运商
        /// </summary>
        /// <param name="orderList"></param>
        /// <param name="handsorder"></param>
        /// <returns></returns>
        private List<carrier> GetGeneratrCarrier(List<v_shipping_list> orderList, List<string> handsorder)
        {
            // Carriers of the candidate orders that have a Hands step, excluding orders without a
            // carrier, kept only when their IS_GENERATE_ORDER is "Y".
            var carrierids = orderList
                .Where(s => handsorder.Contains(s.SHIPPING_ORDER_ID) && s.CARRIER_ID != null && !string.IsNullOrEmpty(s.CARRIER_ID))
                .Select(q => q.CARRIER_ID)
                .Distinct()
                .ToList();
            return _repo.GetByQuery<carrier>(s => carrierids.Contains(s.CARRIER_ID) && s.IS_GENERATE_ORDER == "Y");
        }

        /// <summary>
        /// 获取流程中包含交接步骤的出库单
        /// </summary>
        /// <param name="orderList"></param>
        /// <returns></returns>
        private List<string> GetHandsOrders(List<v_shipping_list> orderList)
        {
            var orderIdList = orderList.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            // An order counts only when its process list has a Hands step.
            var processList = _repo.GetByQuery<shipping_process_list>(s => s.EXECUTE_OPSTEP_SC == OrderOptionStep.Hands && orderIdList.Contains(s.ORDER_ID));
            return processList.Select(s => s.ORDER_ID).Distinct().ToList();
        }

        /// <summary>
        /// 获取待交接的出库单
        /// </summary>
        /// <param name="carrierIds"></param>
        /// <param name="ordertypes"></param>
        /// <returns></returns>
        private List<v_shipping_list> GetShippingOrderList(List<string> carrierIds, List<string> ordertypes)
        {
            // Candidates are orders with a carrier that are not Cancelled, Closed, PartHands or
            // Hands. A null or empty carrier or type list applies no filter.
            var orderstatus = new List<int>() { CommonStatus.Cancelled, CommonStatus.Closed, OrderStatus.PartHands, OrderStatus.Hands };
            List<v_shipping_list> orderList = _repo.GetByQuery<v_shipping_list>(s => !orderstatus.Contains(s.ORDER_STATUS_SC) && s.CARRIER_ID != null && !string.IsNullOrEmpty(s.CARRIER_ID));
            if (carrierIds != null && carrierIds.Count > 0)
            {
                orderList = orderList.Where(q => carrierIds.Contains(q.CARRIER_ID)).ToList();
            }
            if (ordertypes != null && ordertypes.Count > 0)
            {
                orderList = orderList.Where(q => ordertypes.Contains(q.ORDER_TYPE_SC)).ToList();
            }
            return orderList;
        }

        /// <summary>
        /// 查询交接单生成按钮数量
        /// </summary>
        /// <param name="HandoverList"></param>
        /// <param name="carrierList"></param>
        /// <param name="HandoverOrderList"></param>
        private void QueryHandoverList(HandoverListQueryDTO HandoverList, List<carrier> carrierList, List<handover_order> HandoverOrderList)
        {
            // PLAN_GENERATE_HANDOVER_NUM is carriers minus today's sheets, never below 0. For
            // example, 5 carriers and 2 sheets give 3, and 1 carrier with 3 sheets gives 0.
            HandoverList.HANDOVER_CARRIER_NUM = carrierList.Count;
            HandoverList.PLAN_GENERATE_HANDOVER_NUM = (carrierList.Count - HandoverOrderList.Count) < 0 ? 0 : (carrierList.Count - HandoverOrderList.Count);
            HandoverList.GENERATE_HANDOVER_NUM = HandoverOrderList.Count;
            HandoverList.CREATED_HANDOVER_NUM = 0;

            HandoverList.CarrierHandoverList = new List<CarrierHandoverList>();
            List<CarrierHandoverList> carrierHandover = new List<CarrierHandoverList>();
            foreach (var iteam in HandoverOrderList)
            {
                carrierHandover.Add(new CarrierHandoverList
                {
                    CARRIER_ID = iteam.CARRIER_ID,
                    HANDOVER_ID = iteam.HANDOVER_ID,
                    CARRIER_NAME = iteam.CARRIER_NAME
                });
            }

            HandoverList.CarrierHandoverList.AddRange(carrierHandover);
        }

        /// <summary>
        /// 为尚无交接单的承运商创建交接单
        /// </summary>
        /// <param name="carrierList"></param>
        /// <param name="HandoverOrderList"></param>
        /// <returns></returns>
        private List<handover_order> SetHandoverOrder(List<carrier> carrierList, List<handover_order> HandoverOrderList)
        {
            // A carrier gets a new sheet only when no sheet in HandoverOrderList carries its
            // CARRIER_ID. Ids are generated here, so InsertHandoverOrder keeps them; CREATED_TYPE
            // is "RF".
            List<handover_order> handoverorderList = new List<handover_order>();
            if (carrierList != null && carrierList.Count > 0)
            {
                foreach (var item in carrierList)
                {

                    if (!(HandoverOrderList != null && HandoverOrderList.Count > 0) || !(HandoverOrderList.Where(s => s.CARRIER_ID == item.CARRIER_ID).Any()))
                    {
                        handover_order hanover = new handover_order();
                        hanover.HANDOVER_ID = _genService.GenNextNumStr("HANDOVER_ORDER");
                        hanover.HANDOVER_STATUS = HandoverStatus.New.ToString();
                        hanover.CREATED_TYPE = "RF";
                        hanover.CARRIER_ID = item.CARRIER_ID;
                        hanover.CARRIER_NAME = item.CARRIER_NAME;
                        handoverorderList.Add(hanover);
                    }
                }
            }

            return handoverorderList;
        }

        public void Init(string handoverOrderId)
        {
            // Once a sheet is held, later calls with any id keep it, and the detail cache is not
            // reset.
            if (_order != null) { return; }

            _order = _repo.Get<handover_order>(p => p.HANDOVER_ID == handoverOrderId, false);
            Reset();
        }

        private void Reset()
        {
            _details = null;
        }

        /// <summary>
        /// Fails when Init found no sheet for the id.
        /// </summary>
        public void CheckHandoverOrderExist()
        {
            if (_order == null)
            {
                throw new BusinessException(C.R("Outbound_000046"));
            }
        }

        private List<handover_order_detail> GetHandoverOrderDetailList(string id, List<decimal> lineIds = null)
        {
            // lineIds optionally limits the result to those LINE_ID values of the sheet.
            if (lineIds != null)
            {
                return _repo.GetByQuery<handover_order_detail>(n => n.HANDOVER_ID == id && lineIds.Contains(n.LINE_ID));
            }
            return _repo.GetByQuery<handover_order_detail>(n => n.HANDOVER_ID == id);
        }

        /// <summary>
        /// 检查交接单状态
        /// </summary>
        /// <param name="status"></param>
        public void CheckHandoverStatus(params int[] status)
        {
            // A Closed sheet is always refused. Otherwise its status must be one of the given
            // codes, and passing no codes allows any status. The string status is converted with
            // Convert.ToInt32, so it must be numeric.
            if (_order.HANDOVER_STATUS.Equals(HandoverStatus.Closed.ToString()))
            {
                throw new BusinessException(string.Format(C.R("Outbound_000047"), _order.HANDOVER_ID));
            }

            if (status.Length > 0 && (!status.Contains(Convert.ToInt32(_order.HANDOVER_STATUS))))
            {
                var sys = new SCM.WMS7.Service.Common.SysCodeSetting(SCM.WMS7.Service.Common.SysCodeSetting.HANDOVER_STATUS);
                // The error lists the display names of the allowed statuses.
                throw new BusinessException(C.R(string.Format(C.R("Outbound_000048"), string.Join(", ", status.Select(n => sys.GetDetailName(n.ToString()))))));
            }
        }

        /// <summary>
        /// Finds a handover line carrying this waybill on any sheet and removes it together with
        /// its status rollback.
        /// </summary>
        public void DeleteHandoverByWaybillNo(string waybillNo)
        {
            var model = _repo.Get<handover_order_detail>(p => p.WAYBILL_NO == waybillNo);
            _waybillNo = waybillNo;
            CheckHandoverOrderDetailExists(model);
            DeleteHandoverDetail(model);
        }

        private void DeleteHandoverDetail(handover_order_detail detailModel)
        {
            // Uses the line's sheet unless the instance already holds one.
            Init(detailModel.HANDOVER_ID);
            CheckHandoverOrderExist();

            // Lines can be removed from New and PartHandover sheets, and from Handover sheets too
            // when options are set and IsForbidDeleteDetailHandover is false.
            var handstatus = new List<int> { HandoverStatus.New, HandoverStatus.PartHandover };
            if (_handoverOptions != null && !_handoverOptions.IsForbidDeleteDetailHandover)
            {
                handstatus.Add(HandoverStatus.Handover);
            }
            CheckHandoverStatus(handstatus.ToArray());
            _shippingOrder = _repo.Get<SCM.WMS7.Model.Models.shipping_order>(x => x.SHIPPING_ORDER_ID == detailModel.SHIPPING_ORDER_ID);

            //订单状态在出库单关联信息里
            CheckShippingOrderStatus(_shippingOrder, OrderStatus.PartHands, OrderStatus.Hands, OrderStatus.PartReviewed, OrderStatus.Reviewed);
            CheckShippingPackingDetail(_shippingOrder.SHIPPING_ORDER_ID, detailModel.WAYBILL_NO);
            // Totals are computed from the sheet's cached lines minus every line with this
            // waybill, before the line itself is deleted.
            var newHandoverOrderDetails = HandoverOrderDetails.Where(x => x.WAYBILL_NO != detailModel.WAYBILL_NO).ToList();
            UpdateHandoverOrder(newHandoverOrderDetails, true);
            DeleteDetailUpdateShippingPackingStatus(detailModel.SHIPPING_ORDER_ID, detailModel.WAYBILL_NO);
            _repo.Delete(detailModel);
            _unitofWork.Commit();
        }

        private void CheckShippingPackingDetail(string shippingOrderId, string waybillNo)
        {
            // The order must still have a packing line with this waybill, which the rollback below
            // updates.
            var shippingPackingDetail = _repo.Get<shipping_packing_detail>(x => x.SHIPPING_ORDER_ID == shippingOrderId && x.WAYBILL_NO == waybillNo);
            if (shippingPackingDetail == null)
            {
                throw new BusinessException(C.R("订单" + shippingOrderId + "," + "运单号" + waybillNo + "未查询到装箱明细"));
            }
        }

        private void CheckShippingOrderStatus(SCM.WMS7.Model.Models.shipping_order shippingOrder, params int[] status)
        {
            // Closed or Cancelled orders are refused before the status list is checked.
            if (shippingOrder.ORDER_STATUS_SC.Equals(CommonStatus.Closed) || shippingOrder.ORDER_STATUS_SC.Equals(CommonStatus.Cancelled))
            {
                throw new BusinessException(C.R("订单" + shippingOrder.SHIPPING_ORDER_ID + "," + "已关闭或者已取消,不能操作"));
            }

            if (status.Length > 0 && (!status.Contains(Convert.ToInt32(shippingOrder.ORDER_STATUS_SC))))
            {
                var sys = new SCM.WMS7.Service.Common.SysCodeSetting(SCM.WMS7.Service.Common.SysCodeSetting.ORDER_STATUS);
                throw new BusinessException(C.R("订单" + shippingOrder.SHIPPING_ORDER_ID + "不是[" + string.Join(", ", status.Select(n => sys.GetDetailName(n.ToString()))) + "]状态"));
            }
        }

        /// <summary>
        /// Rolls back the carton of this waybill, its packing, the order's Hands step and the order
        /// status, depending on whether other cartons of the order are still on any sheet.
        /// </summary>
        private void DeleteDetailUpdateShippingPackingStatus(string shippingOrderId, string waybillNo)
        {
            var orderModel = _repo.Get<SCM.WMS7.Model.Models.shipping_process>(p => p.ORDER_ID == shippingOrderId);
            var processList = _repo.GetQueryableByQuery<shipping_process_list>(s => s.ORDER_ID == shippingOrderId).OrderBy(s => s.SEQ_NO).ToList();
            // packingStatus starts at PartHands and becomes Weighted or Reviewed when those steps
            // are complete; it becomes the order's status below.
            var packingStatus = OrderStatus.PartHands;

            var shipingPackingDetailModel = _repo.Get<shipping_packing_detail>(x => x.SHIPPING_ORDER_ID == shippingOrderId && x.WAYBILL_NO == waybillNo);
            var shippingPackingModel = _repo.Get<shipping_packing>(x => x.SHIPPING_PACKING_ID == shipingPackingDetailModel.SHIPPING_PACKING_ID);
            var orderStatus = OrderStatus.New;
            // The carton returns to Complete, or to Weight when the Weight step is complete.
            shipingPackingDetailModel.CARTON_STATUS = CartonStatus.Complete;
            var processModel = processList.FirstOrDefault(s => s.EXECUTE_OPSTEP_SC == OrderOptionStep.Weight);
            if ((processModel != null) && (processModel.PROCESS_STATUS == ProcessStatus.Complete))
            {
                shipingPackingDetailModel.CARTON_STATUS = CartonStatus.Weight;
                orderStatus = OrderStatus.Weighted;
                packingStatus = OrderStatus.Weighted;
            }

            var processModel2 = processList.FirstOrDefault(s => s.EXECUTE_OPSTEP_SC == OrderOptionStep.Review);
            if (processModel2 != null && processModel2.PROCESS_STATUS == ProcessStatus.Complete)
            {
                orderStatus = OrderStatus.Reviewed;
                packingStatus = OrderStatus.Reviewed;
            }

            _repo.Update(shipingPackingDetailModel);
            // Other cartons of the order, those with a different waybill, are looked up by carton
            // number among all handover lines' CASE_ID.
            var cartonNoList = _repo.GetQueryableByQuery<shipping_packing_detail>(p => p.SHIPPING_ORDER_ID == shippingOrderId && p.WAYBILL_NO != waybillNo).Select(p => p.CARTON_NO).Distinct().ToList();
            List<handover_order_detail> handoverList = _repo.GetQueryableByQuery<handover_order_detail>(p => cartonNoList.Contains(p.CASE_ID)).ToList();//按交接的箱号进行交接

            //更新装箱单状态
            shippingPackingModel.PACKING_STATUS_SC = handoverList.Count > 0 ? OrderStatus.PartHands : orderStatus;
            _repo.Update(shippingPackingModel);

            //更新状态流程
            var processModel3 = processList.First(s => s.EXECUTE_OPSTEP_SC == OrderStatus.Hands);
            // With other cartons still handed, the Hands step stays Processing and the order
            // becomes PartHands; otherwise the step returns to New with its dates cleared.
            if (handoverList.Count > 0)
            {
                packingStatus = OrderStatus.PartHands;
                processModel3.PROCESS_STATUS = ProcessStatus.Processing;
                processModel3.EXECUTE_B_DATE = DateTime.Now;
                processModel3.EXECUTE_E_DATE = null;
                processModel3.UPDATED_BY = User.UserID;
                processModel3.UPDATED_DATE = DateTime.Now;
            }
            else
            {
                processModel3.PROCESS_STATUS = ProcessStatus.New;
                processModel3.EXECUTE_B_DATE = null;
                processModel3.EXECUTE_E_DATE = null;
                processModel3.UPDATED_BY = User.UserID;
                processModel3.UPDATED_DATE = DateTime.Now;
            }

            _repo.Update(processModel3);

            _shippingOrder.ORDER_STATUS_SC = packingStatus;
            _repo.Update(_shippingOrder);

            orderModel.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(shippingOrderId, orderModel.ORDER_OPERATION_FLOW, processList, "OT");
            _repo.Update(orderModel);
        }

        private void UpdateHandoverOrder(List<handover_order_detail> handOtherDetailList, bool isDelete = false)
        {
            // An empty list after a removal sends the sheet back to New and clears the dates of
            // its Handover status row.
            var isAllZero = handOtherDetailList.Count == 0;
            _order.HANDOVER_BY = User.UserID;
            _order.HANDOVER_DATE = _order.HANDOVER_DATE ?? DateTime.Now;
            _order.UPDATED_DATE = _order.UPDATED_DATE ?? DateTime.Now;
            _order.UPDATED_BY = User.UserID;
            _order.TOTAL_ORDER_COUNT = handOtherDetailList.Select(s => s.SHIPPING_ORDER_ID).Distinct().Count(); //交过订单的总数
            _order.TOTAL_PACKAGE_COUNT = handOtherDetailList.Select(s => s.WAYBILL_NO).Distinct().Count(); //运单号总数
            _order.TOTAL_SKU_COUNT = handOtherDetailList.Sum(s => s.TOTAL_ORDER_QTY); //货品总数
            List<string> shippingOrderIds = handOtherDetailList.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
            List<string> waybillNoList = handOtherDetailList.Select(p => p.WAYBILL_NO).Distinct().ToList();
            // Weight is the sum of CARTON_WEIGHT over packing lines matching both a remaining
            // order and a remaining waybill, and 0 when there are none.
            var totalWeight = _repo.GetQueryableByQuery<shipping_packing_detail>(p => shippingOrderIds.Contains(p.SHIPPING_ORDER_ID) && waybillNoList.Contains(p.WAYBILL_NO)).Sum(s => s.CARTON_WEIGHT);
            _order.TOTAL_WEIGHT = totalWeight ?? 0;
            _order.HANDOVER_STATUS = (isAllZero && isDelete) ? HandoverStatus.New.ToString() : _order.HANDOVER_STATUS;
            _repo.Update(_order);
            if (isAllZero && isDelete)
            {
                // The Handover status row of the sheet is expected to exist on this path.
                var handoverStatus = _repo.Get<handover_order_status>(q => q.ORDER_ID == _order.HANDOVER_ID && q.STATUS == HandoverStatus.Handover);
                handoverStatus.EXECUTE_B_DATE = null;
                handoverStatus.EXECUTE_E_DATE = null;
                handoverStatus.EXECUTE_BY = User.UserID;
                handoverStatus.UPDATED_DATE = DateTime.Now;
                handoverStatus.UPDATED_BY = User.UserID;
                _repo.Update(handoverStatus);
            }
        }

        private void CheckHandoverOrderDetailExists(handover_order_detail handoverOrderDetailModel)
        {
            // The message names the waybill stored in _waybillNo.
            if (handoverOrderDetailModel == null)
            {
                throw new BusinessException(C.R("运单号" + _waybillNo + "在交接记录中不存在"));
            }
        }

        private void CheckHandoverOrderDetailExists(List<handover_order_detail> detailList)
        {
            // Fails when the sheet has no lines, naming the sheet.
            if (detailList == null || !detailList.Any())
            {
                throw new BusinessException(C.R(string.Format(C.R("Outbound_000043"), _order.HANDOVER_ID)));
            }
        }

        /// <summary>
        /// Options read by DeleteHandoverDetail to decide whether lines of a Handover sheet can be
        /// removed.
        /// </summary>
        public void SetHandoverOptions(HandoverOptions handoverOptions)
        {
            _handoverOptions = handoverOptions;
        }

        /// <summary>
        /// Builds one sheet from hand labels: it creates the sheet, scans every waybill of every
        /// label, marks each label complete, and confirms, all inside one database transaction. The
        /// carrier and label checks run before the transaction starts.
        /// </summary>
        public void BatchHandoverNoOrder(List<string> handlabelIdList)
        {
            var handlabelList = _repo.GetByQuery<handlabel_order>(p => handlabelIdList.Contains(p.HANDLABEL_ID));
            CheckHandLabelSameCarrier(handlabelList);
            CheckHandLabel(handlabelIdList);
            // AddHandoverOrder, the scans and the confirmation each commit the unit of work, and
            // all those commits run inside this transaction, so a failure in any step rolls all of
            // them back.
            using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    var dto = new HandoverOrderEditDTO();
                    dto.CARRIER_ID = handlabelList.First().CARRIER_ID;
                    dto.CARRIER_NAME = handlabelList.First().CARRIER_NAME;
                    dto.CREATED_TYPE = "RF";
                    dto.HANDOVER_STATUS = HandoverStatus.New.ToString();
                    // AddHandoverOrder stores the new sheet in _order when none is held, and the
                    // Init calls in the scans and the confirmation then reuse it.
                    var handoverId = AddHandoverOrder(dto);
                    foreach (var handlabelModel in handlabelList)
                    {
                        var handlabelDetailList = handlabelService.GetHandLabelDetailList(handlabelModel.HANDLABEL_ID);
                        foreach (var handlabelDetail in handlabelDetailList)
                        {
                            // Scans pass a null type, so H_UDF1 stays empty and the package count
                            // is first set by HandoverConfirm with "WaybillNo". An "N" result
                            // aborts the whole batch.
                            var syncResult = ExecuteScanHandover(handoverId, handlabelDetail.WAYBILL_NO, null, null);
                            if (syncResult.IS_OK == "N")
                            {
                                throw new BusinessException(syncResult.ERROR_MSG);
                            }
                        }
                        this.handlabelService.HandoverComplete(handlabelModel.HANDLABEL_ID);
                    }
                    //直接确认交接单
                    HandoverConfirm(handoverId, "WaybillNo");
                    this._unitofWork.Commit();
                    tran.Commit();

                }
                catch (Exception ex)
                {
                    try
                    {
                        // The unit of work is reset and the transaction rolled back; a failure
                        // while rolling back is only logged, and the original exception is
                        // rethrown.
                        _unitofWork.Reset();
                        tran.Rollback();
                    }
                    catch (Exception rex)
                    {
                        Quantum.FrameWorkCore.Log.LogEx.LogDebug(rex.Message);
                    }
                    throw ex;
                }
            }
        }
        private void CheckHandLabel(List<string> handLabelIdList)
        {
            foreach (var item in handLabelIdList)
            {
               // Each label must pass the label service check. When the service lists packages
               // that cannot be handed, the reason is that some orders have not finished review;
               // otherwise the service's own error is shown.
               var dtoResult=this.handlabelService.CheckHandLabelCanHandover(item);
                if (!dtoResult.IS_CAN_HANDOVER)
                {
                    var reason = dtoResult.CantHandoverPackageList != null && dtoResult.CantHandoverPackageList.Count > 0 ? "有订单未复核完成" : dtoResult.ERROR_MSG;
                    throw new BusinessException(C.R("标签" + item + "不可交接,原因:" + reason));
                }
            }
        }
        private void CheckHandLabelSameCarrier(List<handlabel_order> handlabelList)
        {
           // All labels must carry one carrier, because the single sheet takes the first label's
           // carrier.
           var carrierIdList= handlabelList.Select(p => p.CARRIER_ID).Distinct().ToList();
            if (carrierIdList.Count > 1)
            {
                throw new BusinessException(C.R("扫描标签承运商不一致" + string.Join(",", carrierIdList) + ",请检查"));
            }
        }

        /// <summary>
        /// 初始化Unity的各种属性: 依赖都取自同一个工作上下文
        /// </summary>
        private void InitUnity()
        {
            // Every collaborator comes from the same work context, so the repository and the unit
            // of work share one data context. The number generator is a shared instance from
            // GetInstance.
            _unitofWork = _unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            _baseService = _unity.Resolve<BaseService>();
            _baseDataEx = _unity.Resolve<BaseDataServiceEx>();
            _repo = _unity.Resolve<CrudRepositoryBase>();
            _genService = NextNumGenService.GetInstance();
            _outboundService = _unity.Resolve<OutboundInfoService>();
            _outboundFunction = _unity.Resolve<OutboundFunction>();
            whModel = _unity.Resolve<wh_config>();
            _reviewService = _unity.Resolve<ReviewService>();
            _whModel = _unity.GetWh();
            handlabelService = _unity.Resolve<IHandLabelOrderService>();
        }
    }
}
