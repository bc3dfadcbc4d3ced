/*
 * Provides shipping-order operations: per-SKU totals of available inventory and stored detail
 * quantities, editing of one detail line with its lot and UDF rows, transport and label updates,
 * dock-location moves, equipment-detail creation, replenishment rollback, deletion of an order
 * with all its child rows, and view queries. Most single-order methods work on the order
 * registered in relatedData (read back through order and the relatedData getters), and usually
 * call CheckExist first. Writes go through _crud or _unitOfWorkWrap, and a Commit call persists
 * them; EditDetail, UpdateUdf and CancelRelatedReplenishment make changes without calling Commit
 * themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 订单服务。
    /// </summary>
    public partial class ShippingOrderService : IShippingOrderService
    {
        #region 取正在处理的出库单

        /// <summary>
        /// 出库库存集合，键为SKU，值为数量。
        /// </summary>
        private Dictionary<string, decimal?> InvSkuGroup
        {
            get
            {
                // The dictionary is built on first read and reused afterwards, so later changes to
                // the order's detail list are not reflected. SKUs with no inventory rows are
                // absent rather than mapped to zero.
                if (_invSkuGroup == null)
                {
                    string ownerId = _processOrder.SKU_OWNER_ID;

                    List<string> skuIds = _processOrder.ShippingOrderDetailList.Select(n => n.SKU_ID).Distinct().ToList();

                    // Only the order's SKU owner and the distinct SKUs of its detail list are
                    // queried, and AVAILABLE_QTY is summed per SKU. For example, two rows for SKU
                    // A with 5 and 3 available give A → 8. Null quantities are skipped by Sum.
                    _invSkuGroup = _crud.GetQueryableByQuery<vinv_lot_loc_lpn_case>(n => n.SKU_OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID)).GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.Sum(p => p.AVAILABLE_QTY));
                }

                return _invSkuGroup;
            }
        }

        /// <summary>
        /// 出库明细集合，键为SKU，值为本单已有明细的订单数量（与库存集合同一批SKU）。
        /// </summary>
        private Dictionary<string, decimal?> DetailSkuGroup
        {
            get
            {
                // Built once, like InvSkuGroup, from the same distinct SKU list. The query filters
                // by this order's id rather than by owner, so only stored rows of this order
                // count.
                if (_detailSkuGroup == null)
                {
                    string orderId = _processOrder.SHIPPING_ORDER_ID;
                    List<string> skuIds = _processOrder.ShippingOrderDetailList.Select(n => n.SKU_ID).Distinct().ToList();
                    // ORDER_QTY is summed per SKU. For example, two stored lines of SKU A with 4
                    // and 6 give A → 10.
                    _detailSkuGroup = _crud.GetQueryableByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == orderId && skuIds.Contains(n.SKU_ID)).GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.Sum(p => p.ORDER_QTY));
                }

                return _detailSkuGroup;
            }
        }

        /// <summary>
        /// 推荐并保存建议箱型 of the order registered through Init(orderId), for its carrier
        /// (OutboundFunction.GetRecommendedCartonType saves the advice rows and ADVISE_CARTON).
        /// </summary>
        public void RecommendAndSaveOrderAdviseCarton()
        {
            // CheckExist runs before relatedData is read. When no trade partner is found, the ?.
            // operator passes a null carrier id to GetRecommendedCartonType.
            CheckExist();
            var carrierId = relatedData.GetParter()?.CARRIER_ID;
            _unity.Resolve<SCM.WMS7.Service.Outbound.OutboundFunction>().GetRecommendedCartonType(relatedData.OrderId, carrierId, _unity);
        }

        /// <summary>
        /// 构建出库订单关联数据: registers the saved order and its rows as the current order of the
        /// related-data cache (as ShippingOrderProcessService does after creating an order).
        /// </summary>
        private void BuildShippingRelatedData(shipping_order order, shipping_process process, List<shipping_process_list> processLists,
            shipping_trade_partner parter, shipping_transport transport, shipping_udf udf,
            List<shipping_order_detail> details, List<shipping_detail_lot> detailLots, List<shipping_detail_udf> detailUdfs)
        {
            // The order is registered before SetData and InitData fill the cache. Each single row
            // is wrapped in a one-element list, and a null row becomes a null list rather than a
            // list holding null.
            relatedData.Register(order.SHIPPING_ORDER_ID, null);
            relatedData.SetData(order, process, processLists, details, null, null, null, parter, transport, udf);
            relatedData.InitData(new List<shipping_order>() { order }, process == null ? null : new List<shipping_process>() { process }, processLists,
                parter == null ? null : new List<shipping_trade_partner>() { parter }, transport == null ? null : new List<shipping_transport>() { transport },
                udf == null ? null : new List<shipping_udf>() { udf }, details, detailLots: detailLots, detailUdfs: detailUdfs);
        }
        #endregion
        /// <summary>
        /// Appends an IS_CANCEL condition to the caller's query model. The comparison defaults to
        /// Equal, and other conditions already present are kept.
        /// </summary>
        public void IsCanCelCondition(QueryModel queryModel, string val, QueryMethod queryMethod = QueryMethod.Equal)
        {


            // When IsEmpty reports the items as empty, a new list is assigned so that Add below
            // has a list to work on.
            if (queryModel.Items.IsEmpty())
            {
                queryModel.Items = new List<ConditionItem>();
            }
            queryModel.Items.Add(new ConditionItem { Field = "IS_CANCEL", Method = queryMethod, Value = val });
        }

        /// <summary>
        /// 根据输入查询出库单
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<v_shipping_list> GetShippingOrderByQuery(SearchParameters searchParameters)
        {
            // The view is fetched page by page through the search parameters, and the result is
            // materialised as a list.
            return _crud.GetByPage<v_shipping_list>(searchParameters, "", false).ToList();
        }

        /// <summary>
        /// 出库指定码头移库.
        /// </summary>
        public void AssignShippingPortLoc(List<string> orderIds, string shippingPortLoc)
        {
            // A single In condition on SHIPPING_ORDER_ID selects every listed order in one batch
            // update.
            var queryModel = new QueryModel();
            queryModel.Items.Add(new ConditionItem
            {
                Field = "SHIPPING_ORDER_ID",
                Method = QueryMethod.In,
                Value = orderIds
            });
            // The update expression names only SHIPPING_PORT_LOC, so no other column of the orders
            // is set.
            _unitOfWorkWrap.BatchUpdate<shipping_order>(queryModel, x => new shipping_order
            {
                SHIPPING_PORT_LOC = shippingPortLoc
            });
            // The change is committed at once, inside this method.
            _unitOfWorkWrap.Commit();
        }

        private void FullSkuOwnerId(List<ShippingOrderDetailEditDTO> details, string skuOwnerId)
        {

            foreach (ShippingOrderDetailEditDTO detail in details)
            {
                // The supplied owner fills a line only when its own SKU_OWNER_ID is null or empty;
                // a non-empty owner is kept.
                detail.SKU_OWNER_ID = string.IsNullOrEmpty(detail.SKU_OWNER_ID) ? skuOwnerId : detail.SKU_OWNER_ID;
            }
        }





        /// <summary>
        /// 获取出库单的相关信息。
        /// </summary>
        /// <returns>出库单的相关信息</returns>
        public CacheShippingOrderRelatedData GetShippingrRelatedData()
        {
            return _shippingRelatedData;
        }

        /// <summary>
        /// 获取货主信息
        /// </summary>
        /// <returns></returns>
        public CacheOwnerInfo GetCacheOwnerInfo()
        {
            return _ownerInfo;
        }

        /// <summary>
        /// 检查订单状态是否小于波次
        /// </summary>
        private void CheckOrderStatusIsBeforePartReviewed()
        {
            // The >= test depends on the OrderStatus ordering: PartReviewed and every status after
            // it are rejected.
            if (order.ORDER_STATUS_SC >= OrderStatus.PartReviewed)
            {
                throw new BusinessException(string.Format("{0}:{1}", C.R("CARTON_RULE_BIZ_MSG_02"), order.SHIPPING_ORDER_ID));
            }
        }

        /// <summary>
        /// 更新订单自定义
        /// </summary>
        /// <param name="udfSetting">订单自定义</param>
        public void UpdateUdf(UDFSettingDTO udfSetting)
        {
            ///-|1.0 检验是否存在
            CheckExist();

            ///-|2.0 保存操作
            shipping_udf udf = relatedData.GetUdf();
            // The UDF settings are merged into the order's UDF row with the "SO_" prefix.
            // AutoFillModelData runs after the merge, and this method issues neither _crud.Update
            // nor Commit.
            udf.Extend(udfSetting, "SO_", false);

            new BaseService().AutoFillModelData(udf);
        }

        /// <summary>
        /// 更新订单自定义
        /// </summary>
        /// <param name="udfSetting">订单自定义</param>
        public void UpdateDetailUdf(string shippingOrderId, decimal lineId, UDFSettingDTO udfSetting)
        {
            // The order is registered with a filter for this line only, and the line is registered
            // before its UDF row is read.
            relatedData.Register(shippingOrderId, n => n.LINE_ID == lineId);
            relatedData.RegisterLines(new decimal[] { lineId });
            //-|2.0 保存操作
            shipping_detail_udf detailUdf = relatedData.GetDetailUdf(lineId);
            // When the line has no UDF row, detailUdf is null and the overload below raises the
            // not-found BusinessException.
            UpdateDetailUdf(detailUdf, udfSetting);
        }

        /// <summary>
        /// 更新订单自定义
        /// </summary>
        /// <param name="detailUdf">订单自定义</param>
        /// <param name="udfSetting">订单自定义</param>
        public void UpdateDetailUdf(shipping_detail_udf detailUdf, UDFSettingDTO udfSetting)
        {
            // The UDF row is checked for null before the merge with the "SOD_" prefix, and the
            // change is then updated and committed.
            CheckDetailUdfExist(detailUdf);
            detailUdf.Extend(udfSetting, "SOD_", false);

            new BaseService().AutoFillModelData(detailUdf);
            _crud.Update(detailUdf);
            _unitOfWorkWrap.Commit();
        }

        /// <summary>
        /// 检查明细udf是否存在
        /// </summary>
        /// <param name="detailUdf">待检查的明细Udf</param>
        private void CheckDetailUdfExist(shipping_detail_udf detailUdf)
        {
            if (detailUdf == null)
            {
                throw new BusinessException(C.R("出库单明细自定义") + C.R("数据不存在或已删除") + "!");
            }
        }

        /// <summary>
        /// 编辑出库开始处理单明细。
        /// </summary>
        /// <param name="detail">出库单明细编辑元数据</param>
        public void EditDetail(ShippingOrderDetailEditDTO detail)
        {
            ///-|1.0 检验是否存在
            CheckExist();

            // System settings are registered before the status check, and _cacheSysSetting is
            // later passed to the order-total calculation.
            RegisterSysSetting();
            ///-|2.0 检查出库单状态

            CheckOrderStatus();
            #region 取明细
            shipping_order_detail orderDetail = relatedData.GetDetail(detail.LINE_ID);
            // The line is checked for existence before orderDetail is dereferenced for its lot and
            // UDF rows.
            CheckDetailExist(detail.LINE_ID, orderDetail);
            CheckDetailStatus(orderDetail);
            #endregion
            #region 取锁信息、自定义
            shipping_detail_lot detailLot = relatedData.GetDetailLot(orderDetail.LINE_ID);
            shipping_detail_udf detailUdf = relatedData.GetDetailUdf(orderDetail.LINE_ID);
            // CheckEditControl receives the stored detail, lot and UDF rows together with the
            // incoming DTO before anything is changed.
            CheckEditControl(orderDetail, detailLot, detailUdf, detail);
            #endregion

            detail.UpdateQty(0, "ORDER_QTY", "PACK_QTY", "ORIGINAL_QTY");

            //先计算出完成单据后的数值再回填
            _outboundInfoService.UpdateShippingOrderTotalQTY(_unity, relatedData.GetOrder(), orderDetail, Mapper.Map<ShippingOrderDetailEditDTO, shipping_order_detail>(detail, new shipping_order_detail()), "update", _cacheSysSetting);

            #region UpdateDetail
            // The order totals above are calculated from the stored detail and from a separate
            // mapped copy of the DTO. Only after that is the stored detail overwritten here;
            // reversing the steps would lose the old quantities the calculation compares against.
            WmsAutoMapper.Mapper.Map<ShippingOrderDetailEditDTO, shipping_order_detail>(detail, orderDetail);
            orderDetail.AutoFillModelData(_unity, true, true);

            // A missing lot row is built from the DTO and given lot-attribute defaults. It is
            // inserted only when mapping supplied a SHIPPING_ORDER_ID; otherwise nothing is
            // stored. An existing row is remapped and refilled, without an explicit Update call.
            if (detailLot == null)
            {
                detailLot = new shipping_detail_lot();
                WmsAutoMapper.Mapper.Map<ShippingOrderDetailEditDTO, shipping_detail_lot>(detail, detailLot);


                // The "OT" type code is passed with the line's SKU owner, owner and SKU so that
                // defaults are set for the unmapped lot attributes.
                CommonMethod.SetLotAttrDefault(_unity, detailLot, "OT", orderDetail.SKU_OWNER_ID, orderDetail.OWNER_ID, orderDetail.SKU_ID);

                if (!detailLot.DTOValueIsNull("SHIPPING_ORDER_ID"))
                {
                    detailLot.AutoFillModelData(_unity, true, true);
                    _crud.Insert(detailLot);
                }
            }
            else
            {
                WmsAutoMapper.Mapper.Map<ShippingOrderDetailEditDTO, shipping_detail_lot>(detail, detailLot);
                detailLot.AutoFillModelData(_unity, true, true);
            }

            ///-|6.0 编辑出库信息的时候还应该编辑相应的自定义字段，不然为null表示没有东西也没有发生编辑
            if (detailUdf == null)
            {
                // The UDF row follows the lot-row pattern: it is created and inserted only when
                // mapping supplied SHIPPING_ORDER_ID, and no default attributes are applied.
                detailUdf = new shipping_detail_udf();
                WmsAutoMapper.Mapper.Map<ShippingOrderDetailEditDTO, shipping_detail_udf>(detail, detailUdf);

                if (!detailUdf.DTOValueIsNull("SHIPPING_ORDER_ID"))
                {
                    detailUdf.AutoFillModelData(_unity, true, true);
                    _crud.Insert(detailUdf);
                }
            }
            else
            {
                WmsAutoMapper.Mapper.Map<ShippingOrderDetailEditDTO, shipping_detail_udf>(detail, detailUdf);
                detailUdf.AutoFillModelData(_unity, true, true);
            }
            #endregion

        }

        #region 编辑出库单运输信息

        /// <summary>
        /// 编辑出库的运输信息。
        /// </summary>
        public void UpdateShippingTransport(List<ShippingOrderEditDTO> shippingOrderEditDtos, string delimiter, bool isAppend)
        {
            // Transports for all distinct order ids are loaded in one query, which is passed true.
            var orderIds = shippingOrderEditDtos.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();

            List<shipping_transport> transports = _crud.GetByQuery<shipping_transport>(p => orderIds.Contains(p.SHIPPING_ORDER_ID), true);

            ///-|1.0 并检查相关数据存在性
            CheckTransportExists(transports);

            foreach (shipping_transport item in transports)
            {
                // The first DTO with the transport's order id is used, and a transport with no
                // matching DTO is left unchanged.
                var shippingOrder = shippingOrderEditDtos.FirstOrDefault(p => p.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);
                if (shippingOrder == null)
                {
                    continue;
                }

                // The matched DTO's id is cleared before the merge, and this changes the caller's
                // object. A second transport with the same order id therefore matches only another
                // DTO carrying that id. For example, two transports for order X and one DTO for X
                // update only the first transport.
                shippingOrder.SHIPPING_ORDER_ID = null;

                if (isAppend)
                {
                    // With isAppend set, AppendExtend is given the caller's delimiter; otherwise
                    // Extend merges the DTO.
                    item.AppendExtend(shippingOrder, "", false, null, delimiter);
                }
                else
                {
                    item.Extend(shippingOrder, "", false);
                }

                new BaseService().AutoFillModelData(item);

                _crud.Update(item);
            }

            ///-|2.0 提交
            _unitofWork.Commit(true);
        }

        private void CheckTransportExists(List<shipping_transport> transports)
        {
            // The check fails only when no transport at all was found. Orders in the list that
            // lack a transport are skipped silently.
            if (transports == null || !transports.Any())
            {
                throw new BusinessException(C.R("出库运输信息不存在,请检查!"));
            }
        }

        /// <summary>
        /// 检查出库单是否为new状态
        /// </summary>
        private void CheckOrderOpen()
        {
            // Only orders in New status pass this check.
            if (order.ORDER_STATUS_SC != OrderStatus.New)
            {
                throw new BusinessException(string.Format("{0}," + C.R("OutboundInfoService_000061"), order.SHIPPING_ORDER_ID));
            }
        }

        /// <summary>
        /// 检查出库单来源
        /// </summary>
        private void CheckOrderFrom()
        {
            // The origin must equal "FromManual" or "FromImport" exactly, since string.Equals here
            // compares ordinally.
            if (!order.ORDER_FROM_SC.Equals("FromManual") && !order.ORDER_FROM_SC.Equals("FromImport"))
            {
                throw new BusinessException(string.Format("{0}," + C.R("OutboundInfoService_000060"), order.SHIPPING_ORDER_ID));
            }
        }

        private void CheckProcess()
        {
            // Among processes whose status and execute step are both past New, the one with the
            // lowest SEQ_NO is taken. Its step description is put into the error message.
            var process = relatedData.GetAllProcess().Where(x => (x.PROCESS_STATUS > CommonStatus.New) && (x.EXECUTE_OPSTEP_SC > CommonStatus.New)).OrderBy(n => n.SEQ_NO).FirstOrDefault();

            if (process != null)
            {
                throw new BusinessException(string.Format("{0}," + string.Format(C.R("OutboundInfoService_000062"), process.EXECUTE_OPSTEP_DESCR), order.SHIPPING_ORDER_ID));
            }

        }

        /// <summary>
        /// 检查出库单子相关配货数据
        /// </summary>
        private void CheckPicks()
        {
            // Any pick row for the order blocks the operation.
            if (!relatedData.GetPicks().IsEmpty())
            {
                throw new BusinessException(string.Format("{0}," + C.R("OutboundInfoService_000064"), order.SHIPPING_ORDER_ID));
            }

        }

        /// <summary>
        /// 删除订单
        /// </summary>
        public void Detele()
        {
            // All five checks run before any row is deleted, so a failing check leaves the data
            // untouched.
            CheckExist();
            CheckOrderOpen();
            CheckOrderFrom();
            CheckProcess();
            CheckPicks();
            // The process, process-list and status tables are matched on ORDER_ID, while the
            // remaining tables are matched on SHIPPING_ORDER_ID. Both query models use the current
            // order's id.
            var queryORDER_ID = BuildQueryModel("ORDER_ID");
            _unitOfWorkWrap.BatchDelete<shipping_process_list>(queryORDER_ID);
            _unitOfWorkWrap.BatchDelete<shipping_process>(queryORDER_ID);
            _unitOfWorkWrap.BatchDelete<shipping_status>(queryORDER_ID);

            var queryShippingOrderId = BuildQueryModel("SHIPPING_ORDER_ID");
            _unitOfWorkWrap.BatchDelete<shipping_equipment_detail>(queryShippingOrderId);
            _unitOfWorkWrap.BatchDelete<shipping_stockup_detail>(queryShippingOrderId);
            _unitOfWorkWrap.BatchDelete<shipping_order_detail>(queryShippingOrderId);
            _unitOfWorkWrap.BatchDelete<shipping_detail_lot>(queryShippingOrderId);
            _unitOfWorkWrap.BatchDelete<shipping_detail_udf>(queryShippingOrderId);
            _unitOfWorkWrap.BatchDelete<shipping_udf>(queryShippingOrderId);
            _unitOfWorkWrap.BatchDelete<shipping_trade_partner>(queryShippingOrderId);
            _unitOfWorkWrap.BatchDelete<shipping_transport>(queryShippingOrderId);
            _unitOfWorkWrap.BatchDelete<shipping_order>(queryShippingOrderId);
            _unitOfWorkWrap.BatchDelete<wave_detail>(queryShippingOrderId);
            // All batch deletes above, from process lists through wave details, are committed by
            // one call.
            Commit();
        }

        /// <summary>
        /// Builds a one-condition query on the given field, with the current order's
        /// SHIPPING_ORDER_ID as its value.
        /// </summary>
        private QueryModel BuildQueryModel(string field)
        {
            var file = new QueryModel
            {
                Items = new List<ConditionItem>
                {
                    new ConditionItem
                    {
                        Field = field,
                        Value =order.SHIPPING_ORDER_ID
                    }
                }
            };
            return file;
        }

        #endregion

        /// <summary>
        /// 更新出货单标签
        /// </summary>
        /// <param name="orderIds"></param>
        /// <param name="saveType"></param>
        /// <param name="labelIds"></param>
        public void UpdateShippingOrderLabel(List<string> orderIds, SetValueOption saveType, string labelIds)
        {
            // Each loaded order's LABEL is combined with labelIds according to saveType, using a
            // comma separator, and all changes are committed together.
            _crud.GetByIDs<shipping_order>(c => c.SHIPPING_ORDER_ID, orderIds, false).ForEach(c =>
            {
                c.LABEL = CommonMethod.SetString(saveType, c.LABEL, labelIds, ",");
            });
            _unitOfWorkWrap.Commit();
        }

        /// <summary>
        /// 根据订单编号获取订单明细。
        /// </summary>
        /// <param name="shippingOrderId">订单编号</param>
        /// <param name="lineId">行号</param>
        /// <returns>订单明细</returns>
        public shipping_order_detail GetDetail(string shippingOrderId, decimal lineId)
        {
            // A detail row is looked up by the order id and line id together.
            return _crud.GetByID<shipping_order_detail>(shippingOrderId, lineId);
        }
        #region 生成出库装备明细
        #region GenerateShippingEquimentDetails
        /// <summary>
        /// 生成出库装备明细
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="equipmentDetailList"></param>
        /// <returns></returns>
        private List<shipping_equipment_detail> GenerateShippingEquimentDetails(string orderId, List<ShippingEquipmentDetailEditDTO> equipmentDetailList)
        {
            List<shipping_equipment_detail> shippingQuipmentDetailList = new List<shipping_equipment_detail>();
            // Stored equipment rows are loaded once. They serve both as the duplicate-number check
            // and as the source of the highest LINE_ID.
            var existsEquipments = _crud.GetByQuery<shipping_equipment_detail>(x => x.SHIPPING_ORDER_ID == orderId, true);
            decimal lineID = existsEquipments == null || !existsEquipments.Any() ? 0 : existsEquipments.Max(p => p.LINE_ID);
            foreach (ShippingEquipmentDetailEditDTO equipmentDTO in equipmentDetailList)
            {
                equipmentDTO.EQIPMENT_STATUS = ReceiptStatus.New.ToString();
                // The duplicate check runs unless orderOptions is set and its
                // IsNotCheckEquipmentNoExists flag is true.
                if (orderOptions == null || !orderOptions.IsNotCheckEquipmentNoExists)
                {
                    CheckEquipmentExists(existsEquipments, equipmentDTO.EQUIPMENT_NO, orderId);
                }
                // The DTO itself is given status New and the next line id before it is mapped.
                equipmentDTO.LINE_ID = ++lineID;
                shipping_equipment_detail shippingQuipmentDetail = new shipping_equipment_detail();
                WmsAutoMapper.Mapper.Map<ShippingEquipmentDetailEditDTO, shipping_equipment_detail>(equipmentDTO, shippingQuipmentDetail);
                shippingQuipmentDetail.AutoFillModelData(_unity, true, true);
                // After mapping and auto-fill, nulls are converted and every row gets its own new
                // GUID.
                shippingQuipmentDetail.ConvertNULL(true);
                shippingQuipmentDetail.GUID = CommonMethod.GenerateGUID();
                shippingQuipmentDetailList.Add(shippingQuipmentDetail);
            }
            return shippingQuipmentDetailList;
        }
        #endregion

        #region CheckEquipmentExists
        /// <summary>
        /// 检验装备号是否已经录入过
        /// </summary>
        /// <param name="equipmentList"></param>
        /// <param name="equipmentNo"></param>
        /// <param name="orderId"></param>
        private void CheckEquipmentExists(List<shipping_equipment_detail> equipmentList, string equipmentNo, string orderId)
        {
            if (equipmentList.FirstOrDefault(f => f.EQUIPMENT_NO == equipmentNo) != null)
            {
                throw new BusinessException(string.Format(C.R("CreateOrderService_003"), _processOrder.SHIPPING_ORDER_ID, equipmentNo));
            }
        }
        #endregion
        #endregion

        #region 保存出库装备明细
        /// <summary>
        /// 保存出库装备明细
        /// </summary>
        /// <param name="equipmentDetailList"></param>
        public void SaveShippingEquipmentDetails(List<ShippingEquipmentDetailEditDTO> equipmentDetailList)
        {
            // Lines are generated for the order confirmed by CheckExist, then inserted and
            // committed in one call.
            CheckExist();
            var detailList = GenerateShippingEquimentDetails(order.SHIPPING_ORDER_ID, equipmentDetailList);
            _unitOfWorkWrap.Insert(detailList);
            Commit();
        }
        #endregion

        #region 取消补货关联的出库数据
        /// <summary>
        /// 取消补货单时回退出库单的补货数量。
        /// </summary>
        /// <param name="replenishment">补货单</param>
        public void CancelRelatedReplenishment(replenishment replenishment)
        {
            // A replenishment that is not tied to an order line is ignored.
            if (string.IsNullOrEmpty(replenishment.SHIPPING_ORDER_ID) || !replenishment.ORDER_LINE_ID.HasValue)
            {
                return;
            }

            relatedData.Register(replenishment.SHIPPING_ORDER_ID);
            shipping_order_detail orderDetail = relatedData.GetDetail(replenishment.ORDER_LINE_ID.Value);
            // If the referenced line no longer exists, nothing is changed.
            if (orderDetail == null)
            {
                return;
            }

            shipping_order shippingOrderForTask = relatedData.GetOrder();
            // The new replenishment quantity is the line's REP_QTY minus the cancelled task
            // quantity, clamped at zero; for example REP_QTY 10 with REP_TASK_QTY 4 gives
            // REP_QTY 6, and REP_TASK_QTY 12 gives 0.
            decimal repQtyTemp = CommonMethod.GetDecReduce(orderDetail.REP_QTY, replenishment.REP_TASK_QTY);
            orderDetail.REP_QTY = repQtyTemp < 0 ? 0 : repQtyTemp;
            // The line and order updates are only tracked here; this method does not call Commit.
            _crud.Update(orderDetail);

            // The order's TOTAL_REP_QTY is reduced by the same task quantity, but unlike the line
            // quantity above it is not clamped at zero here.
            shippingOrderForTask.TOTAL_REP_QTY = CommonMethod.GetDecReduce(shippingOrderForTask.TOTAL_REP_QTY, replenishment.REP_TASK_QTY);
            _crud.Update(shippingOrderForTask);
        }
        #endregion

        /// <summary>
        /// 搜索订单
        /// </summary>
        /// <param name="search">搜索条件</param>
        /// <returns>订单列表</returns>
        public List<string> SearcVIds(QueryModel search)
        {
            // Distinct is applied to whole view rows before the id is projected. An order id can
            // therefore appear more than once when its view rows differ in other columns.
            return _crud.GetQueryableByQuery<v_shipping_list>().Where(search, "").Distinct().Select(n => n.SHIPPING_ORDER_ID).ToList();
        }

        /// <summary>
        /// 视图表查询
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<v_shipping_list> SearchV(SearchParameters search)
        {
            // Returns the same paged view query as GetShippingOrderByQuery.
            return _crud.GetByPage<v_shipping_list>(search, "", false).ToList();
        }

        /// <summary>
        /// 搜索备货明细对应的出库单号
        /// </summary>
        /// <param name="search">搜索条件</param>
        /// <returns></returns>
        public List<string> SearchStockupDetailIds(QueryModel search)
        {
            // As in SearcVIds, Distinct works on whole stockup-detail rows, so an order id with
            // several differing lines can appear more than once.
            return _crud.GetQueryableByQuery<shipping_stockup_detail>().Where(search, "").Distinct().Select(n => n.SHIPPING_ORDER_ID).ToList();
        }
    }
}
